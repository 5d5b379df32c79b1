/*
 * Writes a sample patient to a temporary folder of its own, loads its one plan and checks that
 * BeamDBL keeps the factory it was given and reports a static technique for the first beam and an
 * arc for the second; Dispose deletes the folder recursively.
 */
using System;
using System.IO;
using System.Linq;
using DM;
using Xunit;

namespace BL.Tests
{
    /// <summary>
    /// Beam technique through BeamDBL on a loaded plan.
    /// </summary>
    public class BeamTests : IDisposable
    {
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "beam_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        [Fact]
        public void GetBeamTechnique_GivesEachBeamsTechnique()
        {
            TestFiles.WritePatient(mFolder);
            IPlan plan = DatedTests.Load(mFolder).DataModel.GetPlans().Single();
            var factory = new DataFactory();
            IBeamDBL beam_dbl = new BeamDBL(factory);

            Assert.Same(factory, beam_dbl.DataFactory);
            // Beams are read by index from 0 to NumberOfBeams - 1, so the expected array follows
            // index order, and any beam count other than two also fails.
            Assert.Equal(new[] { BeamTechniqueType.Static, BeamTechniqueType.Arc },
                Enumerable.Range(0, plan.NumberOfBeams).Select(i => beam_dbl.GetBeamTechnique(plan.GetBeam(i))));
        }
    }
}
