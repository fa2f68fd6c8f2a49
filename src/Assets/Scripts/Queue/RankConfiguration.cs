using System;
using UnityEngine;

namespace Unity.FPS.Party
{
    /// <summary>
    /// The ranked ladder (Resources "RankConfiguration"): whether MMR is on, the starting rating,
    /// the rating change per result and the tier title and emblem for a rating. The first
    /// placement games move the rating twice as far and show as "UNRANKED • PLACEMENT n/m".
    /// </summary>
    [CreateAssetMenu(menuName = "PitchFire/Rank Configuration")]
    public class RankConfiguration : ScriptableObject
    {
        [Serializable]
        public class Tier
        {
            public string Title;
            public int MinRating;
            public Sprite Emblem;
        }

        const string ResourcePath = "RankConfiguration";

        static RankConfiguration s_Instance;

        [SerializeField] private bool _enabled = true;
        [SerializeField] private int _startingRating = 600;
        [SerializeField] private int _pointsPerResult = 25;
        [SerializeField] private int _placementGames = 5;
        [SerializeField] private Tier[] _tiers =
        {
            new Tier { Title = "BRONZE", MinRating = 0 },
            new Tier { Title = "SILVER", MinRating = 500 },
            new Tier { Title = "GOLD", MinRating = 800 },
            new Tier { Title = "PLATINUM", MinRating = 1100 },
            new Tier { Title = "DIAMOND", MinRating = 1400 },
            new Tier { Title = "CHAMPION", MinRating = 1700 },
        };

        /// <summary>The shipped configuration, or null when the build has none.</summary>
        public static RankConfiguration Instance
        {
            get
            {
                if (s_Instance == null)
                    s_Instance = Resources.Load<RankConfiguration>(ResourcePath);
                return s_Instance;
            }
        }

        public bool Enabled => _enabled;

        public int StartingRating => _startingRating;

        /// <summary>Rating change for a result: -1 loss, 0 draw, +1 win.</summary>
        public int Delta(int rating, int games, int result)
        {
            int points = games < _placementGames ? _pointsPerResult * 2 : _pointsPerResult;
            return Math.Sign(result) * points;
        }

        /// <summary>Tier title; during placement "UNRANKED • PLACEMENT n/m".</summary>
        public string Title(int rating, int games)
        {
            if (games < _placementGames)
                return "UNRANKED • PLACEMENT " + games + "/" + _placementGames;
            Tier tier = TierFor(rating);
            return tier != null ? tier.Title : "UNRANKED";
        }

        /// <summary>The tier emblem (null during placement or when the tier has none).</summary>
        public Sprite GetEmblem(int rating, int games)
        {
            if (games < _placementGames)
                return null;
            Tier tier = TierFor(rating);
            return tier != null ? tier.Emblem : null;
        }

        private Tier TierFor(int rating)
        {
            Tier best = null;
            if (_tiers == null)
                return null;
            foreach (Tier tier in _tiers)
            {
                if (tier != null && rating >= tier.MinRating && (best == null || tier.MinRating >= best.MinRating))
                    best = tier;
            }
            return best;
        }
    }
}
