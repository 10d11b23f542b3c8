/*
 * Bidirectional lookup built from key/value pairs, plus a string variant that rewrites text by
 * substring replacement in either direction. The base constructor fills both dictionaries and then
 * calls the virtual PostProcessMaps. StringTwoWayMap uses that call to record the shortest key
 * length in each direction, and it runs before the derived constructor body. ConvertForwardString
 * and ConvertReverseString pass the matching dictionary and minimum to ConvertString.
 */
using System.Collections.Generic;
using System.Linq;

namespace VALNEVIK.Huxley.ServiceModel.Compression
{
    public class TwoWayMap<TLeft, TRight>
    {
        private readonly IDictionary<TLeft, TRight> _forward = new Dictionary<TLeft, TRight>();
        private readonly IDictionary<TRight, TLeft> _reverse = new Dictionary<TRight, TLeft>();

        public IEnumerable<KeyValuePair<TLeft, TRight>> GetForwardList()
        {
            return _forward;
        }

        public IEnumerable<KeyValuePair<TRight, TLeft>> GetReverseList()
        {
            return _reverse;
        }

        public TwoWayMap(IEnumerable<KeyValuePair<TLeft, TRight>> values)
        {
            // Later pairs overwrite earlier ones, so with duplicate values the two directions can
            // disagree. For example, the pairs (a, x) and (b, x) give forward a to x and b to x,
            // but reverse only x to b.
            foreach (var v in values)
            {
                _forward[v.Key] = v.Value;
                _reverse[v.Value] = v.Key;
            }
            PostCalcMaps();
        }

        private void PostCalcMaps()
        {
            PostProcessMaps();
        }

        protected virtual void PostProcessMaps()
        {
        }
    }

    public class StringTwoWayMap : TwoWayMap<string, string>
    {
        private int _minForwardLength;
        private int _minReverseLength;

        public StringTwoWayMap(IEnumerable<KeyValuePair<string, string>> values)
            : base(values)
        {
        }

        public string ConvertString(string name,
                                     IEnumerable<KeyValuePair<string, string>> enumerable, int minLength)
        {
            // Text shorter than every key cannot contain any of them, so it is returned unchanged.
            // With a minimum of 4, abc comes back as is.
            if (minLength > name.Length)
            {
                return name;
            }
            foreach (var pair in enumerable)
            {
                if (pair.Key.Length <= name.Length)
                {
                    // Replacements are applied in dictionary order to the already rewritten text,
                    // so a later pair can match one pair's output. The length check uses the
                    // current text.
                    name = name.Replace(pair.Key, pair.Value);
                }
            }
            return name;
        }

        public string ConvertForwardString(string name)
        {
            return ConvertString(name, GetForwardList(), _minForwardLength);
        }

        public string ConvertReverseString(string name)
        {
            return ConvertString(name, GetReverseList(), _minReverseLength);
        }

        protected override void PostProcessMaps()
        {
            // Min throws on an empty sequence, so building a StringTwoWayMap needs at least one
            // pair.
            _minForwardLength = GetForwardList().Min(c => c.Key.Length);
            _minReverseLength = GetReverseList().Min(c => c.Key.Length);
        }
    }
}
