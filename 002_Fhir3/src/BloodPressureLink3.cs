/*
 * Classifies FHIR resources and their components as systolic, diastolic, combined ("linked") blood
 * pressure or not blood pressure, based on their coding, and builds one combined observation from
 * a systolic/diastolic pair. Subclasses implement TryToLinkWith to decide when two readings belong
 * together. They then call CombinedBloodPressureObservation to merge them.
 */
using System.Collections.Generic;
using System.Linq;
using Common;
using Hl7.Fhir.Model;

namespace Fhir3
{
	public abstract class BloodPressureLink3 : BloodPressureLinkBase<Observation>
	{
		public abstract Observation TryToLinkWith(DomainResource resource);
		
		public static bool IsBloodPressure(DomainResource resource)
		{
			return (GetBloodPressureType(resource) != BloodPressureType.NotBloodPressure);
		}

		public static bool IsLinkedBloodPressure(DomainResource resource)
		{
			return (GetBloodPressureType(resource) == BloodPressureType.LinkedBloodPressure);
		}

		/// <summary>
		/// Returns the quantity value of the first component classified as the requested type, or
		/// null when the list is null or nothing matches; a matching component whose value is not a
		/// Quantity makes the Cast throw.
		/// </summary>
		public static decimal? ComponentValue(List<Observation.ComponentComponent> componentList, BloodPressureType bloodPressureType)
		{
			return componentList ?
				.Where(c => GetBloodPressureType(c) == bloodPressureType)
				.Select(c => c.Value)
				.Cast<Quantity>()
				.Select(q => q.Value)
				.FirstOrDefault();
		}

		public static Observation.ComponentComponent BpComponent(List<Observation.ComponentComponent> componentList, BloodPressureType bloodPressureType)
		{
			return componentList?.FirstOrDefault(c => GetBloodPressureType(c) == bloodPressureType);
		}

		/// <summary>
		/// Only the first coding decides the result; an empty coding list yields the enum's default
		/// value.
		/// </summary>
		private static BloodPressureType GetBloodPressureType(Observation.ComponentComponent component)
		{
			if (component?.Code?.Coding == null)
				return BloodPressureType.NotBloodPressure;

			return component.Code.Coding
				.Select(GetBloodPressureTypeFromCode)
				.FirstOrDefault();
		}

		/// <summary>
		/// Returns NotBloodPressure for anything that is not an Observation with a coding list, and
		/// otherwise classifies by the first coding only.
		/// </summary>
		protected static BloodPressureType GetBloodPressureType(DomainResource resource)
		{
			Observation observation = AsCodedObservation(resource);
			if (observation == null)
				return BloodPressureType.NotBloodPressure;

			BloodPressureType obsType = observation.Code.Coding
				.Select(GetBloodPressureTypeFromCode)
				.FirstOrDefault();

			// Linked blood pressure needs exactly 2 components
			if ((obsType == BloodPressureType.LinkedBloodPressure) && observation.Component.ItemCount() != 2)
			{
				// A combined code with, say, 1 or 3 components is demoted, so callers never treat
				// it as a linked pair.
				obsType = BloodPressureType.NotBloodPressure;
			}

			return obsType;
		}


		private static Observation AsCodedObservation(DomainResource resource)
		{
			Observation observation = resource as Observation;
			return observation?.Code?.Coding != null ? observation : null;
		}

		/// <summary>
		/// The order of checks matters: a READ2 code such as "2469." also starts with "246", so
		/// testing the general prefix first would classify every systolic and diastolic code as a
		/// combined reading.
		/// </summary>
		private static BloodPressureType GetBloodPressureTypeFromCode(Coding coding)
		{
			if (coding.MatchesCode("SNOMED", BloodPressureBase.SnomedSystolicCodes)
				|| coding.StartsWithCode("READ2", "2469.")
				|| coding.StartsWithCode("CTV3", "2469."))
			{
				return BloodPressureType.Systolic;
			}

			if (coding.MatchesCode("SNOMED", BloodPressureBase.SnomedDiastolicCodes)
				|| coding.StartsWithCode("READ2", "246A.")
				|| coding.StartsWithCode("CTV3", "246A."))
			{
				return BloodPressureType.Diastolic;
			}

			if (coding.StartsWithCode("READ2", "246")
				|| coding.StartsWithCode("CTV3", "246")
				|| coding.MatchesCode("SNOMED", "163020007"))  // blood pressure
			{
				return BloodPressureType.LinkedBloodPressure;
			}

			return BloodPressureType.NotBloodPressure;
		}

		protected static string ObservationDate(Observation resource)
		{
			// A null resource or missing Issued gives an empty string; longer text is cut to its
			// first 10 characters.
			var dateAsStr = resource?.Issued.ToString() ?? string.Empty;
			return dateAsStr.Length > 10 ? dateAsStr.Substring(0, 10) : dateAsStr;
		}

		/// <summary>
		/// The systolic reading supplies the Id, subject, context, issue time, performer and
		/// extensions, so a systolic Id "abc" gives "bp-abc". The systolic component is added
		/// before the diastolic one. When no concept is passed, a default READ2/SNOMED blood
		/// pressure code is used.
		/// </summary>
		public static Observation CombinedBloodPressureObservation(Observation systolic, Observation diastolic, CodeableConcept codeableConcept = null)
		{
			Observation observation = new Observation
			{
				Meta = FhirUtils3.MetaProfile("https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-Observation-1"),
				Id = $"bp-{systolic.Id}",
				Status = ObservationStatus.Final,
				Code = codeableConcept ?? FhirUtils3.CreateCodeableConcept(
					"READ2",
					"246..00",
					"O/E - blood pressure reading",
					"SNOMED",
					"163020007",
					null),
				Subject = systolic.Subject,
				Context = systolic.Context,
				Issued = systolic.Issued,
				Performer = systolic.Performer
			};
			observation.Extension = systolic.Extension;
			FhirUtils3.AddComponent(observation, FhirUtils3.ToObservationComponent(systolic));
			FhirUtils3.AddComponent(observation, FhirUtils3.ToObservationComponent(diastolic));
			return observation;
		}
	}
}
