/*
 * Holds the statistics of one game as settable properties, including derived rates that are stored
 * here but not computed here. GetFormattedPlayTime turns PlayTimeSeconds into a minutes and
 * seconds string, and GetPerformanceGrade adds points from Score, PiecesPerMinute, TetrisRate,
 * MaxCombo and FieldBalance into a letter grade. Both methods only read the properties, so the
 * derived values must be set before grading.
 */
using System;
using System.Collections.Generic;

namespace DuoBlock2.Classic.Core.Managers
{
    /// <summary>
    /// ゲーム結果統計データ
    /// </summary>
    public class GameResultSummary
    {
        public GameMode GameMode { get; set; }
        public int Score { get; set; }
        public int TopFieldScore { get; set; }
        public int BottomFieldScore { get; set; }
        public int LinesCleared { get; set; }
        public int TopFieldLines { get; set; }
        public int BottomFieldLines { get; set; }
        public int LevelReached { get; set; }
        public int PlayTimeSeconds { get; set; }
        public int PiecesPlaced { get; set; }
        public int TetrisCount { get; set; }
        public int MaxCombo { get; set; }
        public int RotationsUsed { get; set; }
        public int MiddleLineMovements { get; set; }
        public int SpecialPiecesUsed { get; set; }
        public bool IsCompleted { get; set; }
        public string SessionToken { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime EndedAt { get; set; }

        // 派生指標
        public float PiecesPerMinute { get; set; }
        public float LinesPerMinute { get; set; }
        public float ScorePerPiece { get; set; }
        /// <summary>
        /// The grade scores this by its distance from 0.5, so values equally far above or below 0.5
        /// earn the same points.
        /// </summary>
        public float FieldBalance { get; set; } // 0.0-1.0 (0.5が理想的バランス)
        public float RotationEfficiency { get; set; }
        public float TetrisRate { get; set; }

        /// <summary>
        /// プレイ時間を分:秒形式で取得
        /// </summary>
        public string GetFormattedPlayTime()
        {
            // Integer division and remainder split the total; for 125 seconds this gives 2 and 5,
            // shown as "2:05" because D2 pads the seconds to two digits.
            int minutes = PlayTimeSeconds / 60;
            int seconds = PlayTimeSeconds % 60;
            return $"{minutes}:{seconds:D2}";
        }

        /// <summary>
        /// 総合評価グレードを算出
        /// </summary>
        public string GetPerformanceGrade()
        {
            // Points from the five bands add up to at most 100 (30+25+20+15+10); a value below a
            // band's lowest threshold adds nothing for that band.
            int grade = 0;
            
            // スコア評価 (30点)
            if (Score >= 500000) grade += 30;
            else if (Score >= 250000) grade += 25;
            else if (Score >= 100000) grade += 20;
            else if (Score >= 50000) grade += 15;
            else if (Score >= 25000) grade += 10;
            else if (Score >= 10000) grade += 5;
            
            // 効率性評価 (25点)
            if (PiecesPerMinute >= 120) grade += 25;
            else if (PiecesPerMinute >= 90) grade += 20;
            else if (PiecesPerMinute >= 60) grade += 15;
            else if (PiecesPerMinute >= 40) grade += 10;
            else if (PiecesPerMinute >= 20) grade += 5;
            
            // テトリスレート評価 (20点)
            if (TetrisRate >= 0.8f) grade += 20;
            else if (TetrisRate >= 0.6f) grade += 15;
            else if (TetrisRate >= 0.4f) grade += 10;
            else if (TetrisRate >= 0.2f) grade += 5;
            
            // コンボ評価 (15点)
            if (MaxCombo >= 15) grade += 15;
            else if (MaxCombo >= 10) grade += 12;
            else if (MaxCombo >= 8) grade += 10;
            else if (MaxCombo >= 5) grade += 7;
            else if (MaxCombo >= 3) grade += 4;
            
            // フィールドバランス評価 (10点)
            float balanceScore = Math.Abs(FieldBalance - 0.5f);
            // For FieldBalance 0.62 the distance is 0.12, which fails the 0.1 check and earns 6
            // points; a distance above 0.4 earns none.
            if (balanceScore <= 0.05f) grade += 10;
            else if (balanceScore <= 0.1f) grade += 8;
            else if (balanceScore <= 0.2f) grade += 6;
            else if (balanceScore <= 0.3f) grade += 4;
            else if (balanceScore <= 0.4f) grade += 2;
            
            // Grades step every 10 points: Score 120000 (20), 60 pieces per minute (15),
            // TetrisRate 0.5 (10), MaxCombo 8 (10) and a balance distance of 0.12 (6) give 61,
            // which is "A".
            return grade >= 90 ? "S+" : 
                   grade >= 80 ? "S" : 
                   grade >= 70 ? "A+" : 
                   grade >= 60 ? "A" : 
                   grade >= 50 ? "B+" : 
                   grade >= 40 ? "B" : 
                   grade >= 30 ? "C+" : 
                   grade >= 20 ? "C" : 
                   grade >= 10 ? "D" : "F";
        }

        /// <summary>
        /// 実績検出用の候補データ
        /// </summary>
        public List<string> AchievementCandidates { get; set; } = new();
    }
}
