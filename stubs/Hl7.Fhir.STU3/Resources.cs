// Stand-in for Hl7.Fhir.STU3 (not served here): the FHIR STU3 resources that the project calls.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Hl7.Fhir.Model
{
    public class Bundle : Resource
    {
        public enum BundleType { Document, Message, Transaction, TransactionResponse, Batch, BatchResponse, History, Searchset, Collection }

        public class EntryComponent : BackboneElement
        {
            public Resource Resource { get; set; }
        }

        [Required]
        public BundleType? Type { get; set; }
        public List<EntryComponent> Entry { get; set; } = new List<EntryComponent>();

        public EntryComponent AddResourceEntry(Resource resource)
        {
            var entry = new EntryComponent { Resource = resource };
            Entry.Add(entry);
            return entry;
        }
    }

    public class Observation : DomainResource
    {
        public enum ObservationRelationshipType { HasMember, DerivedFrom, SequelTo, Replaces, QualifiedBy, InterferedBy }

        public class RelatedComponent : BackboneElement
        {
            public ObservationRelationshipType? Type { get; set; }
            [Required]
            public ResourceReference Target { get; set; }
        }

        public class ComponentComponent : BackboneElement
        {
            [Required]
            public CodeableConcept Code { get; set; }
            /// <summary>A choice element: value[x].</summary>
            public Element Value { get; set; }
            public CodeableConcept Interpretation { get; set; }
        }

        [Required]
        public ObservationStatus? Status { get; set; }
        [Required]
        public CodeableConcept Code { get; set; }
        public ResourceReference Subject { get; set; }
        public ResourceReference Context { get; set; }
        public DateTimeOffset? Issued { get; set; }
        public List<ResourceReference> Performer { get; set; } = new List<ResourceReference>();
        /// <summary>A choice element: value[x].</summary>
        public Element Value { get; set; }
        public CodeableConcept Interpretation { get; set; }
        public string Comment { get; set; }
        public ResourceReference Specimen { get; set; }
        public List<RelatedComponent> Related { get; set; } = new List<RelatedComponent>();
        public List<ComponentComponent> Component { get; set; } = new List<ComponentComponent>();
    }

    public class Condition : DomainResource
    {
        public List<Identifier> Identifier { get; set; } = new List<Identifier>();
        public CodeableConcept Code { get; set; }
        [Required]
        public ResourceReference Subject { get; set; }
        /// <summary>A FHIR date.</summary>
        public string AssertedDate { get; set; }
        public List<Annotation> Note { get; set; } = new List<Annotation>();
    }

    public class Encounter : DomainResource
    {
        public enum EncounterStatus { Planned, Arrived, Triaged, InProgress, Onleave, Finished, Cancelled, EnteredInError, Unknown }

        public class ParticipantComponent : BackboneElement
        {
            public ResourceReference Individual { get; set; }
        }

        public List<Identifier> Identifier { get; set; } = new List<Identifier>();
        [Required]
        public EncounterStatus? Status { get; set; }
        public ResourceReference Subject { get; set; }
        public List<ParticipantComponent> Participant { get; set; } = new List<ParticipantComponent>();
        public Period Period { get; set; }
    }

    /// <summary>
    /// The real STU3 AllergyIntolerance requires a patient reference. This stub has no patient
    /// element, so validation cannot report one as missing.
    /// </summary>
    public class AllergyIntolerance : DomainResource
    {
        public class ReactionComponent : BackboneElement
        {
            public CodeableConcept Substance { get; set; }
            [Required, MinLength(1)]
            public List<CodeableConcept> Manifestation { get; set; } = new List<CodeableConcept>();
        }

        public CodeableConcept Code { get; set; }
        /// <summary>A FHIR dateTime.</summary>
        public string AssertedDate { get; set; }
        public List<Annotation> Note { get; set; } = new List<Annotation>();
        public List<ReactionComponent> Reaction { get; set; } = new List<ReactionComponent>();
    }

    /// <summary>
    /// The real STU3 MedicationRequest requires a subject. This stub has no Subject element, so
    /// only Intent and Medication are checked as mandatory.
    /// </summary>
    public class MedicationRequest : DomainResource
    {
        public enum MedicationRequestIntent { Proposal, Plan, Order, InstanceOrder }

        public class RequesterComponent : BackboneElement
        {
            [Required]
            public ResourceReference Agent { get; set; }
        }

        public class DispenseRequestComponent : BackboneElement
        {
            public SimpleQuantity Quantity { get; set; }
        }

        [Required]
        public MedicationRequestIntent? Intent { get; set; }
        /// <summary>A choice element: medication[x].</summary>
        [Required]
        public Element Medication { get; set; }
        /// <summary>A FHIR dateTime.</summary>
        public string AuthoredOn { get; set; }
        public List<Dosage> DosageInstruction { get; set; } = new List<Dosage>();
        public DispenseRequestComponent DispenseRequest { get; set; }
    }

    public class Medication : DomainResource
    {
        public CodeableConcept Code { get; set; }
    }

    /// <summary>
    /// In the real STU3 Immunization, status, notGiven, patient and primarySource are mandatory
    /// along with vaccineCode. This stub has none of the others, so VaccineCode is its only
    /// required element.
    /// </summary>
    public class Immunization : DomainResource
    {
        [Required]
        public CodeableConcept VaccineCode { get; set; }
        /// <summary>A FHIR dateTime.</summary>
        public string Date { get; set; }
        public List<Annotation> Note { get; set; } = new List<Annotation>();
    }

    public class DocumentReference : DomainResource
    {
        public class ContentComponent : BackboneElement
        {
            [Required]
            public Attachment Attachment { get; set; }
        }

        public Identifier MasterIdentifier { get; set; }
        public List<Identifier> Identifier { get; set; } = new List<Identifier>();
        [Required]
        public DocumentReferenceStatus? Status { get; set; }
        [Required]
        public CodeableConcept Type { get; set; }
        public ResourceReference Subject { get; set; }
        [Required]
        public DateTimeOffset? Indexed { get; set; }
        public string Description { get; set; }
        [Required, MinLength(1)]
        public List<ContentComponent> Content { get; set; } = new List<ContentComponent>();
    }

    /// <summary>
    /// Empty in this stub: the real Patient has identifier, name, gender, birthDate and more. Here
    /// it holds only what it inherits.
    /// </summary>
    public class Patient : DomainResource
    {
    }

    /// <summary>
    /// Empty in this stub: the real Procedure has its own elements, such as status, code and a
    /// required subject. Here it holds only what it inherits.
    /// </summary>
    public class Procedure : DomainResource
    {
    }

    public class Basic : DomainResource
    {
        [Required]
        public CodeableConcept Code { get; set; }
    }

    public class CapabilityStatement : DomainResource
    {
        public enum CapabilityStatementKind { Instance, Capability, Requirements }
        public enum UnknownContentCode { No, Extensions, Elements, Both }

        public class SoftwareComponent : BackboneElement
        {
            [Required]
            public string Name { get; set; }
            public string Version { get; set; }
        }

        public string Version { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        [Required]
        public PublicationStatus? Status { get; set; }
        public bool? Experimental { get; set; }
        /// <summary>A FHIR dateTime.</summary>
        [Required]
        public string Date { get; set; }
        public string Publisher { get; set; }
        [Required]
        public CapabilityStatementKind? Kind { get; set; }
        public SoftwareComponent Software { get; set; }
        [Required]
        public string FhirVersion { get; set; }
        [Required]
        public UnknownContentCode? AcceptUnknown { get; set; }
        [Required, MinLength(1)]
        public IEnumerable<string> Format { get; set; }
    }

    public class Organization : DomainResource
    {
        public List<Identifier> Identifier { get; set; } = new List<Identifier>();
        public string Name { get; set; }
        public List<ContactPoint> Telecom { get; set; } = new List<ContactPoint>();
        public List<Address> Address { get; set; } = new List<Address>();
    }

    public class Practitioner : DomainResource
    {
        public List<Identifier> Identifier { get; set; } = new List<Identifier>();
        public List<HumanName> Name { get; set; } = new List<HumanName>();
        public List<ContactPoint> Telecom { get; set; } = new List<ContactPoint>();
    }

    public class PractitionerRole : DomainResource
    {
        public ResourceReference Practitioner { get; set; }
        public ResourceReference Organization { get; set; }
        public List<CodeableConcept> Code { get; set; } = new List<CodeableConcept>();
    }

    public class Location : DomainResource
    {
        public List<Identifier> Identifier { get; set; } = new List<Identifier>();
        public string Name { get; set; }
        public string Description { get; set; }
        public List<ContactPoint> Telecom { get; set; } = new List<ContactPoint>();
        public Address Address { get; set; }
    }

    /// <summary>
    /// This stub's Appointment holds only the nested ParticipantComponent type. The real one has a
    /// required status, start and end, and a mandatory participant list, and none of these exist
    /// here.
    /// </summary>
    public class Appointment : DomainResource
    {
        public class ParticipantComponent : BackboneElement
        {
            public List<CodeableConcept> Type { get; set; } = new List<CodeableConcept>();
            public ResourceReference Actor { get; set; }
            [Required]
            public ParticipationStatus? Status { get; set; }
        }
    }
}
