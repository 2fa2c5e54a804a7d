/*
 * Pairs a string key with an array of strings; no behavior.
 */
using UnityEngine;

public class LanguageData
{
    public string key;
    public string[] data;
}
