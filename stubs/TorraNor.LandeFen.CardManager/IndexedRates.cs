// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager.mpnCardWriterIndexedRates, the table of distinct rates a writer builds for formats that store a rate index per cell or zone.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorraNor.LandeFen.CardManager
{
    /// <summary>Distinct rates by index, at most <c>maxRates</c> of them: a rate seen before keeps its index; once the table is full, a new rate takes the index of the nearest rate in it.</summary>
    public class mpnCardWriterIndexedRates
    {
        private readonly List<double> _rates = new List<double>();
        private readonly int _maxRates;

        /// <param name="defaultRate">The prescription's default rate, index 0 when <paramref name="defaultRateFirst"/>.</param>
        public mpnCardWriterIndexedRates(double defaultRate, int maxRates, bool defaultRateFirst)
        {
            _maxRates = maxRates;
            if (defaultRateFirst)
                _rates.Add(defaultRate);
        }

        public int Count => _rates.Count;

        public double this[int index] => _rates[index];

        public int GetOrAddRate(double rate)
        {
            int index = _rates.IndexOf(rate);
            if (index >= 0)
                return index;
            if (_rates.Count < _maxRates)
            {
                _rates.Add(rate);
                return _rates.Count - 1;
            }
            return _rates.Select((r, i) => (distance: Math.Abs(r - rate), i)).Min().i;
        }

        /// <summary>The rates by index.</summary>
        public Dictionary<int, double> GetRatesDictionary()
        {
            return _rates.Select((rate, index) => (rate, index)).ToDictionary(r => r.index, r => r.rate);
        }
    }
}
