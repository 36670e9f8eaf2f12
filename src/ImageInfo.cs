/*
 * Holds the serializable state of a square coloring grid: a gridSize-by-gridSize jagged array of
 * cells with color ids, a palette keyed by integer id, and a list of pixel changes. The
 * constructor fills each cell with a zeroed ImageCell and creates an empty queue. The colors
 * dictionary stays null until AddPallette runs, so GetColor must be called after it.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class ImageCell
{
	public int numColored;
	public int currentColorId;
	public int originalColorId;
	
	public ImageCell ()
	{
		
	}
	
	public ImageCell (int _numColored, int _currentColorId, int _originalColorId)
	{
		currentColorId = _currentColorId;
		originalColorId = _originalColorId;
		numColored = _numColored;		
	}
}

[System.Serializable]
public class PixelChange
{
	public int id;
	public int color1;
	public int color2;
	
	public PixelChange (int _id, int _color1, int _color2)
	{
		id = _id;
		color1 = _color1;
		color2 = _color2;
	}
}

[System.Serializable]
public class ImageInfo
{	
	public ImageCell[][] cells;
	public Dictionary<int, ColorArray> colors;
	public List<PixelChange> coloringQueue;

	public ImageInfo (int gridSize)
	{
		CreateQueue ();
		cells = new ImageCell[gridSize][];
		for (int i = 0; i < gridSize; i++) {
			cells [i] = new ImageCell[gridSize];
			for (int j = 0; j < gridSize; j++) {
				cells [i] [j] = new ImageCell ();
			}
		}

	}
	
	public void CreateQueue ()
	{		
		coloringQueue = new List<PixelChange> ();
	}

	public Color32 GetColor (int num)
	{
		return colors [num].GetColor32 ();
	}
	
	public void AddPallette (List<Color32> _colors)
	{
		// Replaces any earlier palette. Keys follow list order from 0, so three colors get ids 0,
		// 1 and 2.
		colors = new Dictionary<int, ColorArray> ();
		int num = 0;
		foreach (Color32 color in _colors) {
			colors.Add (num, new ColorArray (color.r, color.g, color.b, color.a));
			num++;
		}
	}
}

[System.Serializable]
public class ColorArray
{
	public byte[] colorArray;
	
	public ColorArray (byte r, byte g, byte b, byte a)
	{
		// The byte order r, g, b, a matches the indexes GetColor32 reads back.
		colorArray = new byte[]{r,g,b,a};
	}

	public Color32 GetColor32 ()
	{
		return new Color32 (colorArray [0], colorArray [1], colorArray [2], colorArray [3]);
	}
}
