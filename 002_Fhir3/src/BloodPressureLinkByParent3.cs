/*
 * Pairs systolic and diastolic observations through a separate parent observation whose related
 * references name both of them. Systolic and diastolic readings are stored by their Id. Any other
 * observation with at least two related references is kept as a pending parent. After every call,
 * the pending parents are scanned for one whose two referenced ids are both stored. Parents and
 * readings can therefore arrive in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hl7.Fhir.Model;
using Common;

namespace Fhir3
{
	public class BloodPressureLinkByParent3 : BloodPressureLink3
	{
		private readonly List<LinkedObservation> _parents;
		private readonly string _observationStr;

		public BloodPressureLinkByParent3()
		{
			_parents = new List<LinkedObservation>();
			// Builds the reference prefix from the enum member's name plus a slash, used to strip
			// references down to a bare id.
			_observationStr = FhirResourceReference.Observation.ToString("G") + @"/";
		}

		public int ParentCount()
		{
			return _parents.Count;
		}

		public override Observation TryToLinkWith(DomainResource resource)
		{
			Observation observation = resource as Observation;
			BloodPressureType bloodPressureType = GetBloodPressureType(observation);
			string entryId = EntryId(resource);

			try
			{
				switch (bloodPressureType)
				{
					case BloodPressureType.Systolic:
						AddSystolic(entryId, observation);
						break;
					case BloodPressureType.Diastolic:
						AddDiastolic(entryId, observation);
						break;
					default:
						// Non-Observation resources reach this branch as null and are dropped by
						// AddParent's null check.
						AddParent(observation);
						break;
				}

				return TryToLinkParent();
			}
			catch (Exception)
			{
				// The original exception is not attached, so only the entry id and date survive in
				// the message.
				throw new InvalidOperationException($"Cannot link BP, ID {entryId}, Dated {ObservationDate(observation)}");
			}
		}

		private void AddParent(Observation obs)
		{
			if (obs?.Related == null || obs.Related.Count < 2)
				return;

			LinkedObservation parent = LinkedObservation.Create(obs.Related.Select(ResourceIdFromRelatedComponent).ToArray());
			if (parent.IsValid)
				_parents.Add(parent);
		}

		/// <summary>
		/// Any reference not starting with the observation prefix maps to null rather than being
		/// skipped.
		/// </summary>
		private string ResourceIdFromRelatedComponent(Observation.RelatedComponent component)
		{
			string reference = component.Target?.Reference;
			return !string.IsNullOrEmpty(reference) && reference.StartsWith(_observationStr)
				? reference.Replace(_observationStr, string.Empty)
				: null;
		}

		private Observation TryToLinkParent()
		{
			// Stops at the first parent that completes, so each call returns at most one combined
			// observation and later completable parents wait for a subsequent call.
			for (int i = 0; i < _parents.Count; i++)
			{
				Observation obs = TryParent(_parents[i]);
				if (obs != null)
				{
					_parents.RemoveAt(i);
					return obs;
				}
			}

			return null;
		}

		private Observation TryParent(LinkedObservation parent)
		{
			// The parent's references do not say which is systolic, so both orders are tried.
			return TryGetBloodPressure(parent.LinkedObs1, parent.LinkedObs2)
				?? TryGetBloodPressure(parent.LinkedObs2, parent.LinkedObs1);
		}

		private Observation TryGetBloodPressure(string systolicId, string diastolicId)
		{
			Observation systolic = GetMatchingSystolic(systolicId, false);
			Observation diastolic = GetMatchingDiastolic(diastolicId, false);

			if (systolic == null || diastolic == null)
				return null;

			// Stored readings are removed only once both halves are found, so a partial match
			// leaves everything in place for later parents.
			RemoveBloodPressure(systolicId, diastolicId);
			return CombinedBloodPressureObservation(systolic, diastolic);
		}

		protected static string EntryId(DomainResource resource)
		{
			// Non-Observation resources get an empty id.
			return resource is Observation obs
				? obs.Id
				: string.Empty;
		}

		protected override void Clear()
		{
			base.Clear();
			_parents.Clear();
		}
	}
}
