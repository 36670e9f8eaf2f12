/*
 * Passes this component's num to OnImageButtonClicked on the assigned Controls object.
 */
using UnityEngine;

public class ImageParametersScript : MonoBehaviour {
	
	public int num;
	public Controls c;

	public void OnImagePreviewClicked ()
	{		
		c.OnImageButtonClicked (num);
	}
}
