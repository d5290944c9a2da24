/*
 * Builds the fixed catalogue of achievements as Achievement objects, split into seven category
 * helpers whose lists GetAllAchievements joins together. Each helper builds new objects on every
 * call, so each call to GetAllAchievements returns a separate set of 22 achievements that callers
 * can change without touching later results. Every entry passes the same constructor order: id,
 * display name, description, category, rarity, type and a final number. The icon and, for hidden
 * entries, the IsHidden flag are set by object initializer.
 */
using System.Collections.Generic;

public static class AchievementDefinitions
{
    /// <summary>
    /// The result follows the order of the AddRange calls, from gameplay first to hidden last, and
    /// keeps the order written inside each helper, so anything that reads the list by position
    /// depends on this sequence.
    /// </summary>
    public static List<Achievement> GetAllAchievements()
    {
        var achievements = new List<Achievement>();
        
        achievements.AddRange(CreateGameplayAchievements());
        achievements.AddRange(CreateScoringAchievements());
        achievements.AddRange(CreateSpeedAchievements());
        achievements.AddRange(CreateSocialAchievements());
        achievements.AddRange(CreateCollectionAchievements());
        achievements.AddRange(CreateSpecialAchievements());
        achievements.AddRange(CreateHiddenAchievements());
        
        return achievements;
    }

    /// <summary>
    /// Instant entries use 1 as the final number. Counter and Milestone entries carry the count or
    /// level named in their description, for example 100 for "Spiele 100 Spiele" and 20 for level
    /// 20.
    /// </summary>
    private static List<Achievement> CreateGameplayAchievements()
    {
        return new List<Achievement>
        {
            new Achievement("first_game", "Erste Schritte", "Schließe dein erstes Spiel ab", 
                AchievementCategory.Gameplay, AchievementRarity.Common, AchievementType.Instant, 1)
                { Icon = "🎮" },
            
            new Achievement("games_played", "Treuer Spieler", "Spiele 100 Spiele", 
                AchievementCategory.Gameplay, AchievementRarity.Uncommon, AchievementType.Counter, 100)
                { Icon = "🎯" },
            
            new Achievement("marathon_master", "Marathon-Meister", "Erreiche Level 20 im Marathon-Modus", 
                AchievementCategory.Gameplay, AchievementRarity.Rare, AchievementType.Milestone, 20)
                { Icon = "🏃" },
            
            new Achievement("tetris_master", "DuoClear-Meister", "Schaffe 50-mal einen DuoClear (4 Linien auf einmal)", 
                AchievementCategory.Gameplay, AchievementRarity.Epic, AchievementType.Counter, 50)
                { Icon = "💎" },
            
            new Achievement("perfect_clear", "Perfektes Feld", "Räume das gesamte Feld leer", 
                AchievementCategory.Gameplay, AchievementRarity.Legendary, AchievementType.Instant, 1)
                { Icon = "✨" }
        };
    }

    private static List<Achievement> CreateScoringAchievements()
    {
        // The progressive entry keeps 1 as its own final number. Its actual score thresholds are
        // held in the tiers assigned just below.
        var progressive = new Achievement("score_progression", "Punkte-Meister", "Erreiche hohe Punktzahlen", 
            AchievementCategory.Scoring, AchievementRarity.Uncommon, AchievementType.Progressive, 1)
            { Icon = "🎯" };
        
        // Tiers are numbered 1 to 5 in ascending order, with thresholds rising from 10000 to
        // 1000000. The lowest and highest thresholds repeat the single milestones first_10k and
        // score_million defined in the list below.
        progressive.Tiers = new List<AchievementTier>
        {
            new AchievementTier(1, "Anfänger", 10000, 10),
            new AchievementTier(2, "Fortgeschritten", 50000, 25),
            new AchievementTier(3, "Erfahren", 100000, 50),
            new AchievementTier(4, "Experte", 500000, 100),
            new AchievementTier(5, "Meister", 1000000, 250)
        };

        // progressive has its Tiers assigned before it is placed first in the returned list, so
        // callers always see it with all five tiers attached.
        return new List<Achievement>
        {
            progressive,
            
            new Achievement("first_10k", "Aller Anfang", "Erziele 10.000 Punkte in einem Spiel", 
                AchievementCategory.Scoring, AchievementRarity.Common, AchievementType.Milestone, 10000)
                { Icon = "🥉" },
            
            new Achievement("score_million", "Millionär", "Erziele 1.000.000 Punkte in einem Spiel", 
                AchievementCategory.Scoring, AchievementRarity.Legendary, AchievementType.Milestone, 1000000)
                { Icon = "💰" }
        };
    }

    private static List<Achievement> CreateSpeedAchievements()
    {
        // Both speed entries are Conditional with 1 as the final number. The limits of 2 minutes
        // and 100 pieces exist only in the description text and in no field set here.
        return new List<Achievement>
        {
            new Achievement("speed_demon", "Raser", "Schließe den Sprint-Modus in unter 2 Minuten ab", 
                AchievementCategory.Speed, AchievementRarity.Rare, AchievementType.Conditional, 1)
                { Icon = "⚡" },
            
            new Achievement("lightning_fast", "Blitzschnell", "Platziere 100 Steine in unter 1 Minute", 
                AchievementCategory.Speed, AchievementRarity.Epic, AchievementType.Conditional, 1)
                { Icon = "⚡" }
        };
    }

    private static List<Achievement> CreateSocialAchievements()
    {
        return new List<Achievement>
        {
            new Achievement("first_multiplayer", "Geselliger Typ", "Spiele dein erstes Mehrspieler-Spiel", 
                AchievementCategory.Social, AchievementRarity.Common, AchievementType.Instant, 1)
                { Icon = "👥" },
            
            new Achievement("tournament_winner", "Turniersieger", "Gewinne ein Turnier", 
                AchievementCategory.Social, AchievementRarity.Epic, AchievementType.Instant, 1)
                { Icon = "🏆" },
            
            new Achievement("hot_seat_master", "Hot-Seat-Meister", "Gewinne 10 Hot-Seat-Spiele", 
                AchievementCategory.Social, AchievementRarity.Uncommon, AchievementType.Counter, 10)
                { Icon = "🔥" }
        };
    }

    private static List<Achievement> CreateCollectionAchievements()
    {
        return new List<Achievement>
        {
            new Achievement("piece_collector", "Steinesammler", "Verwende jede Steinform 1000-mal", 
                AchievementCategory.Collection, AchievementRarity.Rare, AchievementType.Counter, 1000)
                { Icon = "🧩" },
            
            new Achievement("mode_explorer", "Modus-Entdecker", "Spiele jeden Spielmodus", 
                AchievementCategory.Collection, AchievementRarity.Uncommon, AchievementType.Conditional, 1)
                { Icon = "🌟" }
        };
    }

    private static List<Achievement> CreateSpecialAchievements()
    {
        return new List<Achievement>
        {
            new Achievement("tower_floor_10", "Turmsteiger", "Erklimme Etage 10 des Duo-Turms", 
                AchievementCategory.Special, AchievementRarity.Uncommon, AchievementType.Instant, 1)
                { Icon = "🗼" },
            
            new Achievement("tower_floor_20", "Turmbauer", "Erklimme Etage 20 des Duo-Turms", 
                AchievementCategory.Special, AchievementRarity.Rare, AchievementType.Instant, 1)
                { Icon = "🗼" },
            
            new Achievement("tower_floor_30", "Turmkrone", "Erreiche die Spitze des Duo-Turms (Etage 30)", 
                AchievementCategory.Special, AchievementRarity.Legendary, AchievementType.Instant, 1)
                { Icon = "👑" },
            
            new Achievement("no_rotate", "Minimalist", "Schließe ein Spiel ab, ohne einen Stein zu drehen", 
                AchievementCategory.Special, AchievementRarity.Epic, AchievementType.Conditional, 1)
                { Icon = "🎭" },
            
            new Achievement("area_swap_master", "Tausch-Meister", "Nutze den Bereichstausch 100-mal in einem Spiel", 
                AchievementCategory.Special, AchievementRarity.Rare, AchievementType.Conditional, 100)
                { Icon = "🔄" }
        };
    }

    private static List<Achievement> CreateHiddenAchievements()
    {
        return new List<Achievement>
        {
            new Achievement("konami_code", "Geheimcode", "???", 
                AchievementCategory.Hidden, AchievementRarity.Legendary, AchievementType.Instant, 1)
                { Icon = "🤫", IsHidden = true },
            
            new Achievement("developer", "Entwickler", "???", 
                AchievementCategory.Hidden, AchievementRarity.Epic, AchievementType.Instant, 1)
                { Icon = "👨\u200D💻", IsHidden = true }
        };
    }
}
