/*
 * Holds achievement progress in five string-keyed dictionaries, one for each kind of value. The
 * mutators create or overwrite entries, and the readers return a default instead of throwing when
 * a key is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class AchievementProgress
{
    public Dictionary<string, int> Counters { get; set; } = new Dictionary<string, int>();
    public Dictionary<string, bool> Flags { get; set; } = new Dictionary<string, bool>();
    public Dictionary<string, float> Values { get; set; } = new Dictionary<string, float>();
    public Dictionary<string, DateTime> Timestamps { get; set; } = new Dictionary<string, DateTime>();
    public Dictionary<string, List<string>> Lists { get; set; } = new Dictionary<string, List<string>>();

    /// <summary>
    /// A missing key starts at 0, so a first call with amount 5 leaves 5. Negative amounts are
    /// added the same way.
    /// </summary>
    public void IncrementCounter(string key, int amount = 1)
    {
        if (!Counters.ContainsKey(key))
            Counters[key] = 0;
        Counters[key] += amount;
    }

    public void SetFlag(string key, bool value = true)
    {
        Flags[key] = value;
    }

    public void SetValue(string key, float value)
    {
        Values[key] = value;
    }

    public void SetTimestamp(string key, DateTime timestamp)
    {
        Timestamps[key] = timestamp;
    }

    /// <summary>
    /// Items keep insertion order and duplicates are ignored, so adding "a", "b", "a" stores [a,
    /// b].
    /// </summary>
    public void AddToList(string key, string item)
    {
        if (!Lists.ContainsKey(key))
            Lists[key] = new List<string>();
        if (!Lists[key].Contains(item))
            Lists[key].Add(item);
    }

    public int GetCounter(string key) => Counters.ContainsKey(key) ? Counters[key] : 0;
    public bool GetFlag(string key) => Flags.ContainsKey(key) && Flags[key];
    public float GetValue(string key) => Values.ContainsKey(key) ? Values[key] : 0f;
    public DateTime GetTimestamp(string key) => Timestamps.ContainsKey(key) ? Timestamps[key] : DateTime.MinValue;
    /// <summary>
    /// A missing key returns a new empty list that is not stored, so items added to it are lost. An
    /// existing key returns the stored list itself.
    /// </summary>
    public List<string> GetList(string key) => Lists.ContainsKey(key) ? Lists[key] : new List<string>();
}
