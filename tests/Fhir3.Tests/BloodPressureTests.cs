/*
 * Feeds systolic, diastolic and parent observations to the group-based and parent-based blood
 * pressure linkers. A linker returns null until both readings of a pair have arrived, then returns
 * one combined observation whose id is "bp-" plus the systolic id, carrying both component values.
 * BloodPressureLink3's checks for a blood-pressure or linked reading are covered directly at the
 * end.
 */
using Fhir3;
using Hl7.Fhir.Model;
using Xunit;

namespace Fhir3.Tests
{
    public class BloodPressureTests
    {
        /// <summary>
        /// Every reading is final, measured in mmHg and about Patient/1, so the combined
        /// observation can be checked for the subject. A null group is passed through as is, and
        /// the no-group test relies on such readings still pairing with each other.
        /// </summary>
        private static Observation Reading(string id, string code, decimal value, string group = null)
        {
            var observation = new Observation
            {
                Id = id,
                Status = ObservationStatus.Final,
                Code = FhirUtils3.CreateCodeableConcept("SNOMED", code, code),
                Value = new Quantity { Value = value, Unit = "mmHg" },
                Subject = new ResourceReference { Reference = "Patient/1" },
            };
            observation.TryAddExtension("http://fhir.mireto.com/observationGroup", group);
            return observation;
        }

        /// <summary>
        /// The fixed values 120 and 80 are what AssertLinked looks for in the combined components.
        /// </summary>
        private static Observation Systolic(string id, string group = null) => Reading(id, "271649006", 120, group);

        private static Observation Diastolic(string id, string group = null) => Reading(id, "271650006", 80, group);

        private static void AssertLinked(Observation linked, string id)
        {
            Assert.Equal("bp-" + id, linked.Id);
            Assert.True(BloodPressureLink3.IsLinkedBloodPressure(linked));
            Assert.Equal(120, BloodPressureLink3.ComponentValue(linked.Component, Common.BloodPressureType.Systolic));
            Assert.Equal(80, BloodPressureLink3.ComponentValue(linked.Component, Common.BloodPressureType.Diastolic));
            Assert.Equal("Patient/1", linked.Subject.Reference);
        }

        [Fact]
        public void ReadingsOfOneGroupLinkInEitherOrder()
        {
            var link = new BloodPressureLinkByGroup3();

            // Pending readings from different groups are held apart. Each pair links when its
            // second half arrives, whichever kind comes first, and the combined id always follows
            // the systolic reading.
            Assert.Null(link.TryToLinkWith(Systolic("s1", "g1")));
            Assert.Null(link.TryToLinkWith(Diastolic("d2", "g2")));
            AssertLinked(link.TryToLinkWith(Diastolic("d1", "g1")), "s1");
            AssertLinked(link.TryToLinkWith(Systolic("s2", "g2")), "s2");
            // Group g1 was used up by the earlier pair, so a further diastolic in it waits again
            // instead of reusing s1.
            Assert.Null(link.TryToLinkWith(Diastolic("d3", "g1")));
        }

        [Fact]
        public void ReadingsWithoutGroupShareOneAndOthersAreIgnored()
        {
            var link = new BloodPressureLinkByGroup3();

            // A reading with an unrelated code is ignored. Readings without a group then pair with
            // each other.
            Assert.Null(link.TryToLinkWith(Reading("x", "12345", 5)));
            Assert.Null(link.TryToLinkWith(Diastolic("d1")));
            AssertLinked(link.TryToLinkWith(Systolic("s1")), "s1");
        }

        /// <summary>
        /// Builds a parent reading with its own code and two related targets in the given order.
        /// The tests pass both orders to show that order does not matter.
        /// </summary>
        private static Observation Parent(string first, string second)
        {
            var parent = Reading("p", "163020007", 0);
            parent.Related.Add(new Observation.RelatedComponent { Target = new ResourceReference { Reference = "Observation/" + first } });
            parent.Related.Add(new Observation.RelatedComponent { Target = new ResourceReference { Reference = "Observation/" + second } });
            return parent;
        }

        [Fact]
        public void ParentLinksItsReadingsWhicheverArrivesLast()
        {
            var link = new BloodPressureLinkByParent3();
            Assert.Null(link.TryToLinkWith(Parent("d1", "s1")));
            Assert.Null(link.TryToLinkWith(Systolic("s1")));
            AssertLinked(link.TryToLinkWith(Diastolic("d1")), "s1");
            // Once its pair has linked, the parent is dropped from the linker's store.
            Assert.Equal(0, link.ParentCount());

            Assert.Null(link.TryToLinkWith(Systolic("s2")));
            Assert.Null(link.TryToLinkWith(Diastolic("d2")));
            AssertLinked(link.TryToLinkWith(Parent("s2", "d2")), "s2");
        }

        [Fact]
        public void ParentNeedsTwoObservationReferences()
        {
            var link = new BloodPressureLinkByParent3();
            var parent = Parent("s1", "d1");
            // With one target no longer an Observation reference, the parent is not stored at all.
            parent.Related[1].Target.Reference = "Specimen/d1";

            link.TryToLinkWith(parent);

            Assert.Equal(0, link.ParentCount());
        }

        [Fact]
        public void LinkedReadingNeedsTwoComponents()
        {
            var linked = BloodPressureLink3.CombinedBloodPressureObservation(Systolic("s1"), Diastolic("d1"));
            Assert.True(BloodPressureLink3.IsBloodPressure(linked));

            // Removing one of the two components is enough to make the combined reading stop
            // counting as blood pressure.
            linked.Component.RemoveAt(1);

            Assert.False(BloodPressureLink3.IsBloodPressure(linked));
            // A single READ2-coded systolic reading counts as blood pressure by its code, but it
            // is not a linked pair.
            var readCoded = Reading("r", "x", 1);
            readCoded.Code = FhirUtils3.CreateCodeableConcept("READ2", "2469.00", "O/E - systolic BP reading");
            Assert.True(BloodPressureLink3.IsBloodPressure(readCoded));
            Assert.False(BloodPressureLink3.IsLinkedBloodPressure(readCoded));
        }
    }
}
