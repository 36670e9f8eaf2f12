/*
 * Serializable wrapper for the collection array that ImageWorker indexes by collection number.
 */
using System;
using UnityEngine;

[Serializable]
public class PicturesCollections
{

    public PicturesCollection[] collections;
}
