/*
 * Builds linked DICOM-RT test data on disk, using a DicomWriter that collects elements through
 * chained Add calls and writes them with Save. Header adds the patient, study and series elements
 * each object carries, Image adds the pixel module, and Ref builds the class-and-instance pair
 * used to point at another object. WritePatient chains the writers into one set: the CT series
 * first, then a structure set naming the CT instance UIDs, a plan naming the structure set, and
 * plan and beam doses naming the plan. All files of a set share one Study record, so they agree on
 * patient, study and frame of reference.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using Dicom;

namespace BL.Tests
{
    /// <summary>Writes realistic DICOM-RT files (CT, RT Structure Set, RT Plan, RT Dose, RT Image) for tests.</summary>
    public static class TestFiles
    {
        /// <summary>CT Image Storage.</summary>
        public const string CtClass = "1.2.840.10008.5.1.4.1.1.2";
        /// <summary>RT Image Storage.</summary>
        public const string RtImageClass = "1.2.840.10008.5.1.4.1.1.481.1";
        /// <summary>RT Dose Storage.</summary>
        public const string DoseClass = "1.2.840.10008.5.1.4.1.1.481.2";
        /// <summary>RT Structure Set Storage.</summary>
        public const string StructureSetClass = "1.2.840.10008.5.1.4.1.1.481.3";
        /// <summary>RT Plan Storage.</summary>
        public const string PlanClass = "1.2.840.10008.5.1.4.1.1.481.5";

        /// <summary>Patient, study and frame of reference shared by the files of a set.</summary>
        public record Study(string PatientId, string PatientName, string StudyUid, string ForUid);

        /// <summary>An ROI: contours are (z, x1,y1,x2,y2,...) closed planar polygons.</summary>
        public record Roi(int Number, string Name, string InterpretedType, (double Z, double[] XY)[] Contours);

        /// <summary>A beam of a plan.</summary>
        public record Beam(int Number, string Name, string Type = "STATIC", string Radiation = "PHOTON", string Rotation = "NONE");

        /// <summary>What WritePatient wrote.</summary>
        public record Patient(Study Study, string Folder, string SeriesUid, string[] CtPaths, string[] CtUids, double[] CtZ,
            string StructureSetPath, string StructureSetUid, Roi[] Rois, string PlanPath, string PlanUid, Beam[] Beams,
            string PlanDosePath, string PlanDoseUid, string[] BeamDosePaths, string[] BeamDoseUids);

        /// <summary>A new unique UID (2.25 + a random UUID as a number).</summary>
        public static string NewUid()
        {
            // BigInteger reads the Guid's 16 bytes as little-endian two's complement; the appended
            // zero becomes the top byte, so the number is never negative and the UID never gets a
            // minus sign.
            return "2.25." + new BigInteger(Guid.NewGuid().ToByteArray().Append((byte)0).ToArray());
        }

        /// <summary>A new study with a new study and frame of reference UID.</summary>
        public static Study NewStudy(string _patient_id = "PAT1", string _patient_name = "Doe^John")
        {
            return new Study(_patient_id, _patient_name, NewUid(), NewUid());
        }

        /// <summary>
        /// A CT series, one file per z; pixel (0,0) is centred at (_x0, _y0, z), rows run along +y, columns along +x;
        /// _spacing is [between rows, between columns]; _value(slice, row, col) gives the stored 16-bit signed value.
        /// </summary>
        public static (string[] Paths, string[] Uids) WriteCtSeries(string _folder, Study _study, string _series_uid, int _rows, int _cols,
            double[] _spacing, double[] _z, double _thickness, Func<int, int, int, int> _value, double _slope = 1, double _intercept = 0,
            double _x0 = 0, double _y0 = 0, bool _explicit_vr = true)
        {
            // There is one path and one UID per z value. File k is CTk.dcm with instance number k,
            // counting from 1, so a second series written to the same folder uses the same file
            // names.
            var paths = new string[_z.Length];
            var uids = new string[_z.Length];
            for (int s = 0; s < _z.Length; s++)
            {
                uids[s] = NewUid();
                paths[s] = Path.Combine(_folder, $"CT{s + 1}.dcm");
                // The pixel callback gets its own copy of this pass's slice index.
                int slice = s;
                var w = Header(_study, CtClass, uids[s], "CT", _series_uid, s + 1)
                    .Add(DicomTag.ImageType, "CS", "ORIGINAL", "PRIMARY", "AXIAL")
                    .Add(DicomTag.SliceThickness, "DS", _thickness)
                    .Add(DicomTag.ImagePositionPatient, "DS", _x0, _y0, _z[s])
                    .Add(DicomTag.ImageOrientationPatient, "DS", 1, 0, 0, 0, 1, 0)
                    .Add(DicomTag.SliceLocation, "DS", _z[s])
                    .Add(DicomTag.RescaleIntercept, "DS", _intercept)
                    .Add(DicomTag.RescaleSlope, "DS", _slope)
                    .Add(DicomTag.WindowCenter, "DS", 40)
                    .Add(DicomTag.WindowWidth, "DS", 400)
                    .Add(DicomTag.PixelSpacing, "DS", _spacing[0], _spacing[1]);
                // Values are stored as signed 16-bit in a single frame, and the rescale slope and
                // intercept above turn them into value × slope + intercept. _explicit_vr is passed
                // on to Save.
                Image(w, _rows, _cols, 16, true, DicomWriter.Pixels(1, _rows, _cols, 16, (f, r, c) => _value(slice, r, c))).Save(paths[s], _explicit_vr);
            }
            return (paths, uids);
        }

        /// <summary>A box ROI: the square from (_x0, _y0) to (_x1, _y1) on every z.</summary>
        public static Roi BoxRoi(int _number, string _name, string _type, double[] _z, double _x0, double _y0, double _x1, double _y1)
        {
            // The eight numbers are the corners (x0,y0), (x1,y0), (x1,y1), (x0,y1), and the same
            // square repeats on each z. For example, z = {0, 3} with corners -3 and 3 gives two
            // contours of a 6 mm square.
            return new Roi(_number, _name, _type, _z.Select(z => (z, new[] { _x0, _y0, _x1, _y0, _x1, _y1, _x0, _y1 })).ToArray());
        }

        /// <summary>An RT Structure Set on a series; each contour references the image whose z is nearest.</summary>
        public static (string Path, string Uid) WriteStructureSet(string _folder, Study _study, string _series_uid, string[] _image_uids,
            double[] _image_z, Roi[] _rois, string _label = "SS1")
        {
            // The file is always RS.dcm, so a second structure set in the same folder takes the
            // same path.
            string uid = NewUid(), path = Path.Combine(_folder, "RS.dcm");
            // Each call builds a new reference item, so no item object is shared between the
            // series list and the contours.
            Func<int, DicomWriter> image = i => Ref(CtClass, _image_uids[i]);
            // The referenced series lists every CT image. It nests inside the study reference,
            // which in turn nests inside the frame-of-reference item.
            var series = new DicomWriter().Add(DicomTag.SeriesInstanceUID, "UI", _series_uid)
                .Add(DicomTag.ContourImageSequence, "SQ", _image_uids.Select((u, i) => (object)image(i)).ToArray());
            var study = Ref("1.2.840.10008.3.1.2.3.1", _study.StudyUid).Add(DicomTag.RTReferencedSeriesSequence, "SQ", series);
            var frame = new DicomWriter().Add(DicomTag.FrameOfReferenceUID, "UI", _study.ForUid).Add(DicomTag.RTReferencedStudySequence, "SQ", study);
            // Header gets _for false, so the frame of reference UID appears only in the referenced
            // frame item and in each ROI entry. Each contour references the image picked by
            // Nearest, and ContourData turns x,y pairs into x,y,z triples by emitting the z after
            // each y: XY {1, 2, 3, 4} at z = 6 becomes 1, 2, 6, 3, 4, 6 with NumberOfContourPoints
            // 2. Each ROI number also serves as its observation and referenced ROI number.
            Header(_study, StructureSetClass, uid, "RTSTRUCT", NewUid(), 1, false)
                .Add(DicomTag.StructureSetLabel, "SH", _label)
                .Add(DicomTag.StructureSetName, "LO", _label)
                .Add(DicomTag.StructureSetDate, "DA", "20240102")
                .Add(DicomTag.StructureSetTime, "TM", "101500")
                .Add(DicomTag.ReferencedFrameOfReferenceSequence, "SQ", frame)
                .Add(DicomTag.StructureSetROISequence, "SQ", _rois.Select(r => (object)new DicomWriter()
                    .Add(DicomTag.ROINumber, "IS", r.Number)
                    .Add(DicomTag.ReferencedFrameOfReferenceUID, "UI", _study.ForUid)
                    .Add(DicomTag.ROIName, "LO", r.Name)
                    .Add(DicomTag.ROIGenerationAlgorithm, "CS", "MANUAL")).ToArray())
                .Add(DicomTag.ROIContourSequence, "SQ", _rois.Select(r => (object)new DicomWriter()
                    .Add(DicomTag.ROIDisplayColor, "IS", 255, 0, 0)
                    .Add(DicomTag.ContourSequence, "SQ", r.Contours.Select(c => (object)new DicomWriter()
                        .Add(DicomTag.ContourImageSequence, "SQ", image(Nearest(_image_z, c.Z)))
                        .Add(DicomTag.ContourGeometricType, "CS", "CLOSED_PLANAR")
                        .Add(DicomTag.NumberOfContourPoints, "IS", c.XY.Length / 2)
                        .Add(DicomTag.ContourData, "DS", c.XY.SelectMany((v, i) => i % 2 == 1 ? new object[] { v, c.Z } : new object[] { v }).ToArray())).ToArray())
                    .Add(DicomTag.ReferencedROINumber, "IS", r.Number)).ToArray())
                .Add(DicomTag.RTROIObservationsSequence, "SQ", _rois.Select(r => (object)new DicomWriter()
                    .Add(DicomTag.ObservationNumber, "IS", r.Number)
                    .Add(DicomTag.ReferencedROINumber, "IS", r.Number)
                    .Add(DicomTag.RTROIInterpretedType, "CS", r.InterpretedType)
                    .Add(DicomTag.ROIInterpreter, "PN", "")).ToArray())
                .Add(DicomTag.ApprovalStatus, "CS", "UNAPPROVED")
                .Save(path);
            return (path, uid);
        }

        /// <summary>An RT Plan with one fraction group referencing every beam, and its structure set.</summary>
        public static (string Path, string Uid) WritePlan(string _folder, Study _study, string _plan_uid, string _structure_set_uid, Beam[] _beams,
            string _label = "Plan1")
        {
            // The file name comes from the label, so two plans with the same label in one folder
            // share a path. The plan UID is passed in rather than made here, so doses can be
            // written against it.
            string path = Path.Combine(_folder, $"RP_{_label}.dcm");
            // This single fraction group item holds _beams.Length and one referenced beam item per
            // beam, each with the value 100, under tags given by number.
            var fraction = new DicomWriter()
                .Add(new DicomTag(0x300A, 0x0071), "IS", 1)
                .Add(new DicomTag(0x300A, 0x0078), "IS", 30)
                .Add(new DicomTag(0x300A, 0x0080), "IS", _beams.Length)
                .Add(DicomTag.ReferencedBeamSequence, "SQ", _beams.Select(b => (object)new DicomWriter()
                    .Add(DicomTag.ReferencedBeamNumber, "IS", b.Number).Add(new DicomTag(0x300A, 0x0086), "DS", 100)).ToArray());
            // Each beam gets two control points, indexed 0 and 1, each holding b.Number * 90 % 360
            // under a numbered tag: 90 for beam 1, 180 for beam 2 and 0 for beam 4. The rotation
            // direction comes from the Beam record, and the isocentre is at the origin.
            Header(_study, PlanClass, _plan_uid, "RTPLAN", NewUid(), 1)
                .Add(DicomTag.RTPlanLabel, "SH", _label)
                .Add(DicomTag.RTPlanName, "LO", _label)
                .Add(DicomTag.RTPlanDate, "DA", "20240103")
                .Add(DicomTag.RTPlanTime, "TM", "120000")
                .Add(DicomTag.PlanIntent, "CS", "CURATIVE")
                .Add(DicomTag.RTPlanGeometry, "CS", "PATIENT")
                .Add(DicomTag.ReferencedStructureSetSequence, "SQ", Ref(StructureSetClass, _structure_set_uid))
                .Add(new DicomTag(0x300A, 0x0070), "SQ", fraction)
                .Add(DicomTag.BeamSequence, "SQ", _beams.Select(b => (object)new DicomWriter()
                    .Add(DicomTag.BeamNumber, "IS", b.Number)
                    .Add(DicomTag.BeamName, "LO", b.Name)
                    .Add(DicomTag.BeamType, "CS", b.Type)
                    .Add(DicomTag.RadiationType, "CS", b.Radiation)
                    .Add(DicomTag.TreatmentDeliveryType, "CS", "TREATMENT")
                    .Add(new DicomTag(0x300A, 0x0110), "IS", 2)
                    .Add(DicomTag.ControlPointSequence, "SQ", Enumerable.Range(0, 2).Select(i => (object)new DicomWriter()
                        .Add(new DicomTag(0x300A, 0x0112), "IS", i)
                        .Add(new DicomTag(0x300A, 0x011E), "DS", b.Number * 90 % 360)
                        .Add(DicomTag.GantryRotationDirection, "CS", b.Rotation)
                        .Add(DicomTag.IsocenterPosition, "DS", 0, 0, 0)).ToArray())).ToArray())
                .Add(DicomTag.ApprovalStatus, "CS", "UNAPPROVED")
                .Save(path);
            return (path, _plan_uid);
        }

        /// <summary>
        /// An RT Dose grid on the study's frame of reference: PLAN dose when _beam_number is null, else BEAM dose of that beam.
        /// _origin is the centre of the first voxel; _spacing is [between rows, between columns]; frames lie at _origin z + _offsets;
        /// _value(frame, row, col) is stored as 32-bit unsigned (or 16-bit when _bits is 16).
        /// </summary>
        public static (string Path, string Uid) WriteDose(string _folder, Study _study, string _plan_uid, int? _beam_number, double[] _origin,
            int _rows, int _cols, double[] _spacing, double[] _offsets, double _scaling, Func<int, int, int, long> _value, int _bits = 32)
        {
            // The last eight characters of the new UID go into the file name, so several doses in
            // one folder get different names.
            string uid = NewUid(), path = Path.Combine(_folder, $"RD_{uid.Substring(uid.Length - 8)}.dcm");
            var plan = Ref(PlanClass, _plan_uid);
            // Only a beam dose gets a referenced fraction group item naming its beam; a plan dose
            // references the plan alone.
            if (_beam_number.HasValue)
                plan.Add(DicomTag.ReferencedFractionGroupSequence, "SQ", new DicomWriter()
                    .Add(new DicomTag(0x300C, 0x0022), "IS", 1)
                    .Add(DicomTag.ReferencedBeamSequence, "SQ", new DicomWriter().Add(DicomTag.ReferencedBeamNumber, "IS", _beam_number.Value)));
            // NumberOfFrames equals the number of offsets, and DoseSummationType follows
            // _beam_number. A stored value times _scaling gives dose in Gy, so a stored 223 with
            // scaling 0.01 reads as 2.23 Gy.
            var w = Header(_study, DoseClass, uid, "RTDOSE", NewUid(), 1)
                .Add(DicomTag.ImagePositionPatient, "DS", _origin[0], _origin[1], _origin[2])
                .Add(DicomTag.ImageOrientationPatient, "DS", 1, 0, 0, 0, 1, 0)
                .Add(DicomTag.NumberOfFrames, "IS", _offsets.Length)
                .Add(new DicomTag(0x0028, 0x0009), "AT", new byte[] { 0x04, 0x30, 0x0C, 0x00 })
                .Add(DicomTag.PixelSpacing, "DS", _spacing[0], _spacing[1])
                .Add(DicomTag.DoseUnits, "CS", "GY")
                .Add(DicomTag.DoseType, "CS", "PHYSICAL")
                .Add(DicomTag.DoseSummationType, "CS", _beam_number.HasValue ? "BEAM" : "PLAN")
                .Add(DicomTag.GridFrameOffsetVector, "DS", _offsets.Cast<object>().ToArray())
                .Add(DicomTag.DoseGridScaling, "DS", _scaling)
                .Add(DicomTag.ReferencedRTPlanSequence, "SQ", plan);
            // Dose pixels are unsigned, with one frame per offset.
            Image(w, _rows, _cols, _bits, false, DicomWriter.Pixels(_offsets.Length, _rows, _cols, _bits, _value)).Save(path);
            return (path, uid);
        }

        /// <summary>A small RT Image (4x4, 16-bit) of a plan's beam.</summary>
        public static (string Path, string Uid) WriteRtImage(string _folder, Study _study, string _plan_uid, int _beam_number)
        {
            // The file is named RI plus the beam number, so the same beam written twice into one
            // folder shares a path.
            string uid = NewUid(), path = Path.Combine(_folder, $"RI{_beam_number}.dcm");
            var w = Header(_study, RtImageClass, uid, "RTIMAGE", NewUid(), 1)
                .Add(DicomTag.ImageType, "CS", "ORIGINAL", "PRIMARY", "PORTAL")
                .Add(DicomTag.RTImageLabel, "SH", $"Beam {_beam_number}")
                .Add(DicomTag.RTImagePlane, "CS", "NORMAL")
                .Add(new DicomTag(0x3002, 0x0011), "DS", 1, 1)
                .Add(DicomTag.ReferencedRTPlanSequence, "SQ", Ref(PlanClass, _plan_uid))
                .Add(DicomTag.ReferencedBeamNumber, "IS", _beam_number);
            // Values run 0 to 15 in row order, so row 2, column 1 holds 9.
            Image(w, 4, 4, 16, false, DicomWriter.Pixels(1, 4, 4, 16, (f, r, c) => r * 4 + c)).Save(path);
            return (path, uid);
        }

        /// <summary>
        /// The standard set: CT 3 slices 8x8, spacing 2 mm, pixel centres x,y = -7..7, z = 0, 3, 6 (HU = 10*slice + row);
        /// structure set "PTV" (PTV, square ±3) and "Body" (EXTERNAL, square ±7) on every slice; plan with beams 1 (STATIC) and 2 (DYNAMIC, CW);
        /// a plan dose and one dose per beam on a 5x5 grid, spacing 3 mm from (-6,-6,0), frames at z = 0, 3, 6, scaling 0.01:
        /// beam dose = (100*(frame+1) + 10*row + col) * 0.01 Gy, plan dose twice that.
        /// </summary>
        public static Patient WritePatient(string _folder)
        {
            Directory.CreateDirectory(_folder);
            Study study = NewStudy();
            double[] z = { 0, 3, 6 };
            string series_uid = NewUid(), plan_uid = NewUid();
            // The stored value 1024 + 10·slice + row, with slope 1 and intercept -1024, gives the
            // HU from the summary: slice 2, row 3 stores 1047 and reads 23. With 8 pixels 2 mm
            // apart starting at -7, the centres run -7, -5, …, 7.
            var ct = WriteCtSeries(_folder, study, series_uid, 8, 8, new[] { 2.0, 2.0 }, z, 3, (s, r, c) => 1024 + 10 * s + r, 1, -1024, -7, -7);
            // square(h) gives the corners from -h to h in the same order BoxRoi uses.
            Func<double, double[]> square = h => new[] { -h, -h, h, -h, h, h, -h, h };
            var rois = new[]
            {
                new Roi(1, "PTV", "PTV", z.Select(v => (v, square(3))).ToArray()),
                new Roi(2, "Body", "EXTERNAL", z.Select(v => (v, square(7))).ToArray()),
            };
            // Passing the CT UIDs with their z values makes each contour reference the slice at
            // its own z.
            var ss = WriteStructureSet(_folder, study, series_uid, ct.Uids, z, rois);
            var beams = new[] { new Beam(1, "AP"), new Beam(2, "LAT", "DYNAMIC", "PHOTON", "CW") };
            var plan = WritePlan(_folder, study, plan_uid, ss.Uid, beams);
            Func<int, int, int, long> beam_value = (f, r, c) => 100 * (f + 1) + 10 * r + c;
            // A null beam number writes the plan dose at twice the beam value; a beam number
            // writes that beam's dose. The frames use z as offsets from z = 0, and 5 voxels 3 mm
            // apart from -6 cover -6 to 6. For example, frame 1, row 2, column 3 stores 223, which
            // is 2.23 Gy per beam and 4.46 Gy for the plan.
            Func<int?, (string Path, string Uid)> dose = b => WriteDose(_folder, study, plan_uid, b, new[] { -6.0, -6.0, 0.0 }, 5, 5,
                new[] { 3.0, 3.0 }, z, 0.01, b.HasValue ? beam_value : (f, r, c) => 2 * beam_value(f, r, c));
            var plan_dose = dose(null);
            // Beam doses are written in the order of beams, so BeamDosePaths[i] belongs to
            // Beams[i].
            var beam_doses = beams.Select(b => dose(b.Number)).ToArray();
            return new Patient(study, _folder, series_uid, ct.Paths, ct.Uids, z, ss.Path, ss.Uid, rois, plan.Path, plan.Uid, beams,
                plan_dose.Path, plan_dose.Uid, beam_doses.Select(d => d.Path).ToArray(), beam_doses.Select(d => d.Uid).ToArray());
        }

        /// <summary>
        /// Adds the SOP class and instance, modality, creation stamps, patient and study from
        /// _study, the series UID, and _number as InstanceNumber. The frame of reference UID is
        /// added only when _for is true, and WriteStructureSet turns it off.
        /// </summary>
        private static DicomWriter Header(Study _study, string _class, string _uid, string _modality, string _series_uid, int _number, bool _for = true)
        {
            var w = new DicomWriter()
                .Add(DicomTag.SpecificCharacterSet, "CS", "ISO_IR 192")
                .Add(DicomTag.InstanceCreationDate, "DA", "20240101")
                .Add(DicomTag.InstanceCreationTime, "TM", "093000")
                .Add(DicomTag.SOPClassUID, "UI", _class)
                .Add(DicomTag.SOPInstanceUID, "UI", _uid)
                .Add(DicomTag.StudyDate, "DA", "20240101")
                .Add(DicomTag.StudyTime, "TM", "090000")
                .Add(DicomTag.Modality, "CS", _modality)
                .Add(DicomTag.StudyDescription, "LO", "Test study")
                .Add(DicomTag.SeriesDescription, "LO", _modality + " series")
                .Add(DicomTag.PatientName, "PN", _study.PatientName)
                .Add(DicomTag.PatientID, "LO", _study.PatientId)
                .Add(DicomTag.PatientBirthDate, "DA", "19600101")
                .Add(DicomTag.StudyInstanceUID, "UI", _study.StudyUid)
                .Add(DicomTag.SeriesInstanceUID, "UI", _series_uid)
                .Add(DicomTag.SeriesNumber, "IS", 1)
                .Add(DicomTag.InstanceNumber, "IS", _number);
            return _for ? w.Add(DicomTag.FrameOfReferenceUID, "UI", _study.ForUid) : w;
        }

        /// <summary>
        /// Adds a single-sample monochrome pixel module. BitsStored equals BitsAllocated and
        /// HighBit is one less, so 16 gives HighBit 15, and _signed sets PixelRepresentation to 1.
        /// _pixels is passed through as it is, so it must already match the rows, columns, bits and
        /// frame count.
        /// </summary>
        private static DicomWriter Image(DicomWriter _writer, int _rows, int _cols, int _bits, bool _signed, byte[] _pixels)
        {
            return _writer
                .Add(DicomTag.SamplesPerPixel, "US", 1)
                .Add(DicomTag.PhotometricInterpretation, "CS", "MONOCHROME2")
                .Add(DicomTag.Rows, "US", _rows)
                .Add(DicomTag.Columns, "US", _cols)
                .Add(DicomTag.BitsAllocated, "US", _bits)
                .Add(DicomTag.BitsStored, "US", _bits)
                .Add(DicomTag.HighBit, "US", _bits - 1)
                .Add(DicomTag.PixelRepresentation, "US", _signed ? 1 : 0)
                .Add(DicomTag.PixelData, "OW", _pixels);
        }

        /// <summary>
        /// Builds an item that names another object by SOP class UID and instance UID;
        /// WriteStructureSet and WriteDose add further elements to it.
        /// </summary>
        private static DicomWriter Ref(string _class, string _uid)
        {
            return new DicomWriter().Add(DicomTag.ReferencedSOPClassUID, "UI", _class).Add(DicomTag.ReferencedSOPInstanceUID, "UI", _uid);
        }

        /// <summary>
        /// Returns the index of the z value closest to _value. OrderBy is stable, so on a tie the
        /// earlier value wins: for {0, 3, 6} and 4.5 the distances are 4.5, 1.5 and 1.5, giving 3
        /// at index 1. An empty array makes First throw.
        /// </summary>
        private static int Nearest(double[] _z, double _value)
        {
            return Array.IndexOf(_z, _z.OrderBy(v => Math.Abs(v - _value)).First());
        }
    }
}
