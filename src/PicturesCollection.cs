/*
 * Serializable record of one picture collection with its per-picture name, path and reward arrays.
 */
using System;
using UnityEngine;

[Serializable]
public class PicturesCollection
{

    public string collectionName;
    public string[] pictureName;
    public string[] picturePath;
    public bool[] forReward;
}
