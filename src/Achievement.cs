/*
 * Holds one achievement and its progress. CheckProgress keeps the highest value reported and
 * unlocks once it reaches RequiredValue. CheckProgressiveUnlock instead steps through the ordered
 * AchievementTier list from CurrentTier and unlocks the whole achievement at the last tier. The
 * display methods hide the name, description and progress of hidden achievements until they are
 * unlocked, and pass texts through Localization.T. Points come from the rarity when the full
 * constructor is used.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;

public class Achievement
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string Icon { get; set; } = "🏆";
    public AchievementCategory Category { get; set; }
    public AchievementRarity Rarity { get; set; }
    public AchievementType Type { get; set; }

    public int RequiredValue { get; set; } = 1;
    public int CurrentValue { get; set; } = 0;
    public bool IsUnlocked { get; set; } = false;
    public bool IsHidden { get; set; } = false;
    /// <summary>
    /// Keeps the default DateTime until Unlock runs.
    /// </summary>
    public System.DateTime UnlockedAt { get; set; }

    // Für progressive Achievements
    public List<AchievementTier> Tiers { get; set; } = new List<AchievementTier>();
    /// <summary>
    /// Counts the tiers reached so far, which is also the index of the next tier. It equals
    /// Tiers.Count once all tiers are done.
    /// </summary>
    public int CurrentTier { get; set; } = 0;

    // Belohnung
    public int Points { get; set; } = 10;
    public string Reward { get; set; } = "";

    public Dictionary<string, object> Conditions { get; set; } = new Dictionary<string, object>();
    public Dictionary<string, object> Progress { get; set; } = new Dictionary<string, object>();

    public Achievement() { }

    public Achievement(string id, string name, string description,
        AchievementCategory category, AchievementRarity rarity,
        AchievementType type, int requiredValue = 1)
    {
        Id = id;
        Name = name;
        Description = description;
        Category = category;
        Rarity = rarity;
        Type = type;
        RequiredValue = requiredValue;
        // Only this constructor derives Points from rarity. The parameterless one keeps 10.
        Points = GetBasePoints(rarity);
    }

    public float GetProgress()
    {
        if (IsUnlocked) return 1.0f;
        // Guards against dividing by zero. A RequiredValue of 0 shows no progress until the
        // achievement is unlocked.
        if (RequiredValue <= 0) return 0f;
        // For example, 3 of 10 gives 0.3, and 12 of 10 is capped at 1.
        return Mathf.Min(1.0f, (float)CurrentValue / RequiredValue);
    }

    public bool CheckProgress(int newValue)
    {
        // Returns true only on the call that unlocks, so an unlock is reported once.
        if (IsUnlocked) return false;

        // Progress never goes down. For example, with a current value of 5, a new value of 3 keeps
        // 5.
        CurrentValue = Mathf.Max(CurrentValue, newValue);

        if (CurrentValue >= RequiredValue)
        {
            Unlock();
            return true;
        }

        return false;
    }

    public bool CheckProgressiveUnlock(int newValue)
    {
        if (Tiers.Count == 0)
            return CheckProgress(newValue);

        CurrentValue = Mathf.Max(CurrentValue, newValue);
        bool newUnlock = false;

        // Assumes tiers are sorted by rising RequiredValue and stops at the first tier not yet
        // met. With tiers 10, 50 and 100 and a value of 60, tiers 0 and 1 unlock, CurrentTier
        // becomes 2, and the loop stops at 100.
        for (int i = CurrentTier; i < Tiers.Count; i++)
        {
            if (CurrentValue >= Tiers[i].RequiredValue)
            {
                CurrentTier = i + 1;
                Tiers[i].IsUnlocked = true;
                Tiers[i].UnlockedAt = System.DateTime.Now;
                newUnlock = true;

                // Reaching the last tier unlocks the achievement itself. Unlock then sets
                // CurrentValue to the achievement's own RequiredValue, not the tier's.
                if (i == Tiers.Count - 1)
                {
                    Unlock();
                }
            }
            else
            {
                break;
            }
        }

        return newUnlock;
    }

    public void Unlock()
    {
        // Repeated calls keep the first unlock time.
        if (IsUnlocked) return;

        IsUnlocked = true;
        UnlockedAt = System.DateTime.Now;
        // Sets the counter to exactly the target, which also lowers a value that went past it.
        CurrentValue = RequiredValue;

        GD.Print($"🏆 Achievement Unlocked: {Name} - {Description}");
    }

    public string GetDisplayName()
    {
        if (IsHidden && !IsUnlocked)
            return "???";
        return Localization.T(Name);
    }

    public string GetDisplayDescription()
    {
        if (IsHidden && !IsUnlocked)
            return Localization.T("Verstecktes Achievement – zum Aufdecken abschließen");
        return Localization.T(Description);
    }

    public string GetProgressText()
    {
        if (IsUnlocked) return Localization.T("Abgeschlossen");
        if (IsHidden && !IsUnlocked) return Localization.T("Versteckt");

        if (Type == AchievementType.Progressive && Tiers.Count > 0)
        {
            // Falls back to the last tier so the index stays in range.
            AchievementTier nextTier = CurrentTier < Tiers.Count ? Tiers[CurrentTier] : Tiers.Last();
            // The stage shown is the one in progress. With tiers 10, 50 and 100, CurrentTier 1 and
            // a value of 20, this gives "20 / 50 (Stufe 2/3)".
            return string.Format(Localization.T("{0} / {1} (Stufe {2}/{3})"), CurrentValue, nextTier.RequiredValue, CurrentTier + 1, Tiers.Count);
        }

        return $"{CurrentValue} / {RequiredValue}";
    }

    public Color GetRarityColor()
    {
        return Rarity switch
        {
            AchievementRarity.Common => new Color(0.8f, 0.8f, 0.8f, 1.0f),
            AchievementRarity.Uncommon => new Color(0.0f, 1.0f, 0.0f, 1.0f),
            AchievementRarity.Rare => new Color(0.0f, 0.5f, 1.0f, 1.0f),
            AchievementRarity.Epic => new Color(0.8f, 0.0f, 1.0f, 1.0f),
            AchievementRarity.Legendary => new Color(1.0f, 0.8f, 0.0f, 1.0f),
            _ => new Color(1.0f, 1.0f, 1.0f, 1.0f)
        };
    }

    private int GetBasePoints(AchievementRarity rarity)
    {
        return rarity switch
        {
            AchievementRarity.Common => 10,
            AchievementRarity.Uncommon => 25,
            AchievementRarity.Rare => 50,
            AchievementRarity.Epic => 100,
            AchievementRarity.Legendary => 250,
            _ => 10
        };
    }
}

public class AchievementTier
{
    public int TierNumber { get; set; }
    public string Name { get; set; }
    public int RequiredValue { get; set; }
    public bool IsUnlocked { get; set; } = false;
    public System.DateTime UnlockedAt { get; set; }
    public int BonusPoints { get; set; } = 0;

    public AchievementTier() { }

    public AchievementTier(int tierNumber, string name, int requiredValue, int bonusPoints = 0)
    {
        TierNumber = tierNumber;
        Name = name;
        RequiredValue = requiredValue;
        BonusPoints = bonusPoints;
    }
}
