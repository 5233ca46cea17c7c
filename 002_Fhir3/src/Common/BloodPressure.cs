using System.Collections.Generic;
using System.Linq;

namespace Common
{
    public abstract class BloodPressureBase
    {
        /// <summary>SNOMED CT codes of systolic readings.</summary>
        public static readonly List<string> SnomedSystolicCodes = new List<string>
        {
            "72313002",   // systolic arterial pressure
            "271649006",  // systolic blood pressure
            "163030003",  // on examination - systolic blood pressure reading
        };

        /// <summary>SNOMED CT codes of diastolic readings.</summary>
        public static readonly List<string> SnomedDiastolicCodes = new List<string>
        {
            "1091811000000102", // diastolic arterial pressure
            "271650006",  // diastolic blood pressure
            "163031004",  // on examination - diastolic blood pressure reading
        };
    }

    /// <summary>
    /// Holds systolic and diastolic readings, each under an id, until its partner arrives. Readings
    /// with no id share the null id.
    /// </summary>
    public abstract class BloodPressureLinkBase<T> : BloodPressureBase where T : class
    {
        private readonly List<KeyValuePair<string, T>> systolics = new List<KeyValuePair<string, T>>();
        private readonly List<KeyValuePair<string, T>> diastolics = new List<KeyValuePair<string, T>>();

        public void AddSystolic(string id, T reading)
        {
            systolics.Add(new KeyValuePair<string, T>(id, reading));
        }

        public void AddDiastolic(string id, T reading)
        {
            diastolics.Add(new KeyValuePair<string, T>(id, reading));
        }

        public T GetMatchingSystolic(string id, bool remove)
        {
            return Find(systolics, id, remove);
        }

        public T GetMatchingDiastolic(string id, bool remove)
        {
            return Find(diastolics, id, remove);
        }

        public void RemoveBloodPressure(string systolicId, string diastolicId)
        {
            Find(systolics, systolicId, true);
            Find(diastolics, diastolicId, true);
        }

        protected virtual void Clear()
        {
            systolics.Clear();
            diastolics.Clear();
        }

        private static T Find(List<KeyValuePair<string, T>> readings, string id, bool remove)
        {
            var index = readings.FindIndex(r => r.Key == id);
            if (index < 0)
            {
                return null;
            }
            var reading = readings[index].Value;
            if (remove)
            {
                readings.RemoveAt(index);
            }
            return reading;
        }
    }

    /// <summary>
    /// A reading that links two others by their ids.
    /// </summary>
    public class LinkedObservation
    {
        public string LinkedObs1 { get; private set; }
        public string LinkedObs2 { get; private set; }

        /// <summary>
        /// True when it links exactly two readings.
        /// </summary>
        public bool IsValid { get; private set; }

        public static LinkedObservation Create(params string[] ids)
        {
            var known = ids.Where(id => !string.IsNullOrEmpty(id)).ToList();
            return new LinkedObservation
            {
                LinkedObs1 = known.ElementAtOrDefault(0),
                LinkedObs2 = known.ElementAtOrDefault(1),
                IsValid = known.Count == 2,
            };
        }
    }
}
