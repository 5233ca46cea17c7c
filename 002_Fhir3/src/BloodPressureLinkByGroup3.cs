/*
 * Pairs systolic and diastolic observations that carry the same group identifier extension. Each
 * incoming reading first looks for an unmatched partner stored under its group. If it finds one,
 * the two are merged into a combined observation; if not, the reading is stored under that group
 * to wait for its partner. Any failure is rethrown with the reading type, group and date for
 * diagnosis.
 */
using Common;
using Hl7.Fhir.Model;
using System;

namespace Fhir3
{
	public class BloodPressureLinkByGroup3 : BloodPressureLink3
	{
		public override Observation TryToLinkWith(DomainResource resource)
		{
			switch (GetBloodPressureType(resource))
			{
				case BloodPressureType.Systolic:
					return TryMatchDiastolic(resource);
				case BloodPressureType.Diastolic:
					return TryMatchSystolic(resource);
				default:
					// Combined readings and non-blood-pressure resources are ignored here and
					// never stored.
					return null;
			}
		}

		private Observation TryMatchDiastolic(DomainResource resource)
		{
			if (!(resource is Observation systolic))
				return null;

			// A missing or non-string extension gives a null group id, which is still used as the
			// lookup key.
			string groupId = GetGroupId(systolic);
			try
			{
				Observation foundDiastolic = GetMatchingDiastolic(groupId, true);
				if (foundDiastolic != null)
					return CreateMatchedSet(systolic, foundDiastolic);

				// Returning null tells the caller no combined observation exists yet; the reading
				// stays stored until its diastolic partner arrives.
				AddSystolic(groupId, systolic);
				return null;
			}
			catch (Exception e)
			{
				throw CannotLinkException("systolic", groupId, ObservationDate(systolic), e);
			}
		}

		private Observation TryMatchSystolic(DomainResource resource)
		{
			if (!(resource is Observation diastolic))
				return null;

			string groupId = GetGroupId(diastolic);
			try
			{
				Observation foundSystolic = GetMatchingSystolic(groupId, true);
				if (foundSystolic != null)
					return CreateMatchedSet(foundSystolic, diastolic);

				AddDiastolic(groupId, diastolic);
				return null;
			}
			catch (Exception e)
			{
				throw CannotLinkException("diastolic", groupId, ObservationDate(diastolic), e);
			}
		}

		private static Exception CannotLinkException(string context, string groupId, string obsDate, Exception innerException)
		{
			// The inner message is repeated in the text so it shows up even where only the outer
			// message is logged.
			return new InvalidOperationException($"Cannot link {context} BP, Group {groupId}, Dated {obsDate} ({innerException.Message})", innerException);
		}

		private static string GetGroupId(IExtendable resource)
		{
			return (FhirUtils3.GetExtensionByUrl(resource, "http://fhir.mireto.com/observationGroup") as FhirString)?.Value;
		}

		private static Observation CreateMatchedSet(Observation systolic, Observation diastolic)
		{
			return CombinedBloodPressureObservation(systolic, diastolic);
		}

	}
}
