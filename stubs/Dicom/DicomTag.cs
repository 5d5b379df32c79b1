// Stand-in for the DICOM library's DicomTag (fo-dicom 4.x shape): a (group,element) tag, the tags used here, and their VRs for implicit VR files.
using System;
using System.Collections.Generic;

namespace Dicom
{
    /// <summary>A DICOM tag (group, element).</summary>
    public sealed class DicomTag : IEquatable<DicomTag>, IComparable<DicomTag>
    {
        // VR of each tag below, for implicit VR files (declared before the tags so that it exists when they register).
        private static readonly Dictionary<uint, string> mKnownVRs = new Dictionary<uint, string>();

        /// <summary>Creates a tag.</summary>
        public DicomTag(ushort _group, ushort _element)
        {
            Group = _group;
            Element = _element;
        }

        /// <summary>The group number.</summary>
        public ushort Group { get; }

        /// <summary>The element number.</summary>
        public ushort Element { get; }

        /// <summary>(0010,0010) PatientName.</summary>
        public static readonly DicomTag PatientName = Known(0x0010, 0x0010, "PN");
        /// <summary>(0010,0020) PatientID.</summary>
        public static readonly DicomTag PatientID = Known(0x0010, 0x0020, "LO");
        /// <summary>(0010,0030) PatientBirthDate.</summary>
        public static readonly DicomTag PatientBirthDate = Known(0x0010, 0x0030, "DA");
        /// <summary>(0020,000D) StudyInstanceUID.</summary>
        public static readonly DicomTag StudyInstanceUID = Known(0x0020, 0x000D, "UI");
        /// <summary>(0020,000E) SeriesInstanceUID.</summary>
        public static readonly DicomTag SeriesInstanceUID = Known(0x0020, 0x000E, "UI");
        /// <summary>(0020,0011) SeriesNumber.</summary>
        public static readonly DicomTag SeriesNumber = Known(0x0020, 0x0011, "IS");
        /// <summary>(0008,103E) SeriesDescription.</summary>
        public static readonly DicomTag SeriesDescription = Known(0x0008, 0x103E, "LO");
        /// <summary>(0008,0021) SeriesDate.</summary>
        public static readonly DicomTag SeriesDate = Known(0x0008, 0x0021, "DA");
        /// <summary>(0008,0031) SeriesTime.</summary>
        public static readonly DicomTag SeriesTime = Known(0x0008, 0x0031, "TM");
        /// <summary>(0008,0060) Modality.</summary>
        public static readonly DicomTag Modality = Known(0x0008, 0x0060, "CS");
        /// <summary>(0008,0012) InstanceCreationDate.</summary>
        public static readonly DicomTag InstanceCreationDate = Known(0x0008, 0x0012, "DA");
        /// <summary>(0008,0013) InstanceCreationTime.</summary>
        public static readonly DicomTag InstanceCreationTime = Known(0x0008, 0x0013, "TM");
        /// <summary>(0008,0016) SOPClassUID.</summary>
        public static readonly DicomTag SOPClassUID = Known(0x0008, 0x0016, "UI");
        /// <summary>(0008,0018) SOPInstanceUID.</summary>
        public static readonly DicomTag SOPInstanceUID = Known(0x0008, 0x0018, "UI");
        /// <summary>(0020,0052) FrameOfReferenceUID.</summary>
        public static readonly DicomTag FrameOfReferenceUID = Known(0x0020, 0x0052, "UI");
        /// <summary>(0020,0013) InstanceNumber.</summary>
        public static readonly DicomTag InstanceNumber = Known(0x0020, 0x0013, "IS");
        /// <summary>(0020,0032) ImagePositionPatient.</summary>
        public static readonly DicomTag ImagePositionPatient = Known(0x0020, 0x0032, "DS");
        /// <summary>(0020,0037) ImageOrientationPatient.</summary>
        public static readonly DicomTag ImageOrientationPatient = Known(0x0020, 0x0037, "DS");
        /// <summary>(0028,0030) PixelSpacing.</summary>
        public static readonly DicomTag PixelSpacing = Known(0x0028, 0x0030, "DS");
        /// <summary>(0028,0010) Rows.</summary>
        public static readonly DicomTag Rows = Known(0x0028, 0x0010, "US");
        /// <summary>(0028,0011) Columns.</summary>
        public static readonly DicomTag Columns = Known(0x0028, 0x0011, "US");
        /// <summary>(0020,1041) SliceLocation.</summary>
        public static readonly DicomTag SliceLocation = Known(0x0020, 0x1041, "DS");
        /// <summary>(0018,0050) SliceThickness.</summary>
        public static readonly DicomTag SliceThickness = Known(0x0018, 0x0050, "DS");
        /// <summary>(0028,0008) NumberOfFrames.</summary>
        public static readonly DicomTag NumberOfFrames = Known(0x0028, 0x0008, "IS");
        /// <summary>(0028,0100) BitsAllocated.</summary>
        public static readonly DicomTag BitsAllocated = Known(0x0028, 0x0100, "US");
        /// <summary>(0028,0101) BitsStored.</summary>
        public static readonly DicomTag BitsStored = Known(0x0028, 0x0101, "US");
        /// <summary>(0028,0102) HighBit.</summary>
        public static readonly DicomTag HighBit = Known(0x0028, 0x0102, "US");
        /// <summary>(0028,0103) PixelRepresentation.</summary>
        public static readonly DicomTag PixelRepresentation = Known(0x0028, 0x0103, "US");
        /// <summary>(0028,0002) SamplesPerPixel.</summary>
        public static readonly DicomTag SamplesPerPixel = Known(0x0028, 0x0002, "US");
        /// <summary>(0028,0004) PhotometricInterpretation.</summary>
        public static readonly DicomTag PhotometricInterpretation = Known(0x0028, 0x0004, "CS");
        /// <summary>(0028,0006) PlanarConfiguration.</summary>
        public static readonly DicomTag PlanarConfiguration = Known(0x0028, 0x0006, "US");
        /// <summary>(0028,1053) RescaleSlope.</summary>
        public static readonly DicomTag RescaleSlope = Known(0x0028, 0x1053, "DS");
        /// <summary>(0028,1052) RescaleIntercept.</summary>
        public static readonly DicomTag RescaleIntercept = Known(0x0028, 0x1052, "DS");
        /// <summary>(0028,1050) WindowCenter.</summary>
        public static readonly DicomTag WindowCenter = Known(0x0028, 0x1050, "DS");
        /// <summary>(0028,1051) WindowWidth.</summary>
        public static readonly DicomTag WindowWidth = Known(0x0028, 0x1051, "DS");
        /// <summary>(7FE0,0010) PixelData.</summary>
        public static readonly DicomTag PixelData = Known(0x7FE0, 0x0010, "OW");
        /// <summary>(0028,1101) RedPaletteColorLookupTableDescriptor.</summary>
        public static readonly DicomTag RedPaletteColorLookupTableDescriptor = Known(0x0028, 0x1101, "US");
        /// <summary>(0028,1102) GreenPaletteColorLookupTableDescriptor.</summary>
        public static readonly DicomTag GreenPaletteColorLookupTableDescriptor = Known(0x0028, 0x1102, "US");
        /// <summary>(0028,1103) BluePaletteColorLookupTableDescriptor.</summary>
        public static readonly DicomTag BluePaletteColorLookupTableDescriptor = Known(0x0028, 0x1103, "US");
        /// <summary>(0028,1201) RedPaletteColorLookupTableData.</summary>
        public static readonly DicomTag RedPaletteColorLookupTableData = Known(0x0028, 0x1201, "OW");
        /// <summary>(0028,1202) GreenPaletteColorLookupTableData.</summary>
        public static readonly DicomTag GreenPaletteColorLookupTableData = Known(0x0028, 0x1202, "OW");
        /// <summary>(0028,1203) BluePaletteColorLookupTableData.</summary>
        public static readonly DicomTag BluePaletteColorLookupTableData = Known(0x0028, 0x1203, "OW");
        /// <summary>(3004,000C) GridFrameOffsetVector.</summary>
        public static readonly DicomTag GridFrameOffsetVector = Known(0x3004, 0x000C, "DS");
        /// <summary>(3004,000E) DoseGridScaling.</summary>
        public static readonly DicomTag DoseGridScaling = Known(0x3004, 0x000E, "DS");
        /// <summary>(3004,0002) DoseUnits.</summary>
        public static readonly DicomTag DoseUnits = Known(0x3004, 0x0002, "CS");
        /// <summary>(3004,0004) DoseType.</summary>
        public static readonly DicomTag DoseType = Known(0x3004, 0x0004, "CS");
        /// <summary>(3004,000A) DoseSummationType.</summary>
        public static readonly DicomTag DoseSummationType = Known(0x3004, 0x000A, "CS");
        /// <summary>(3004,0006) DoseComment.</summary>
        public static readonly DicomTag DoseComment = Known(0x3004, 0x0006, "LO");
        /// <summary>(300C,0002) ReferencedRTPlanSequence.</summary>
        public static readonly DicomTag ReferencedRTPlanSequence = Known(0x300C, 0x0002, "SQ");
        /// <summary>(0008,1155) ReferencedSOPInstanceUID.</summary>
        public static readonly DicomTag ReferencedSOPInstanceUID = Known(0x0008, 0x1155, "UI");
        /// <summary>(0008,1150) ReferencedSOPClassUID.</summary>
        public static readonly DicomTag ReferencedSOPClassUID = Known(0x0008, 0x1150, "UI");
        /// <summary>(300C,0020) ReferencedFractionGroupSequence.</summary>
        public static readonly DicomTag ReferencedFractionGroupSequence = Known(0x300C, 0x0020, "SQ");
        /// <summary>(300C,0004) ReferencedBeamSequence.</summary>
        public static readonly DicomTag ReferencedBeamSequence = Known(0x300C, 0x0004, "SQ");
        /// <summary>(300C,0006) ReferencedBeamNumber.</summary>
        public static readonly DicomTag ReferencedBeamNumber = Known(0x300C, 0x0006, "IS");
        /// <summary>(300A,0002) RTPlanLabel.</summary>
        public static readonly DicomTag RTPlanLabel = Known(0x300A, 0x0002, "SH");
        /// <summary>(300A,0003) RTPlanName.</summary>
        public static readonly DicomTag RTPlanName = Known(0x300A, 0x0003, "LO");
        /// <summary>(300A,0004) RTPlanDescription.</summary>
        public static readonly DicomTag RTPlanDescription = Known(0x300A, 0x0004, "ST");
        /// <summary>(300A,0006) RTPlanDate.</summary>
        public static readonly DicomTag RTPlanDate = Known(0x300A, 0x0006, "DA");
        /// <summary>(300A,0007) RTPlanTime.</summary>
        public static readonly DicomTag RTPlanTime = Known(0x300A, 0x0007, "TM");
        /// <summary>(300A,000A) PlanIntent.</summary>
        public static readonly DicomTag PlanIntent = Known(0x300A, 0x000A, "CS");
        /// <summary>(300A,000C) RTPlanGeometry.</summary>
        public static readonly DicomTag RTPlanGeometry = Known(0x300A, 0x000C, "CS");
        /// <summary>(300A,00B0) BeamSequence.</summary>
        public static readonly DicomTag BeamSequence = Known(0x300A, 0x00B0, "SQ");
        /// <summary>(300A,00C0) BeamNumber.</summary>
        public static readonly DicomTag BeamNumber = Known(0x300A, 0x00C0, "IS");
        /// <summary>(300A,00C2) BeamName.</summary>
        public static readonly DicomTag BeamName = Known(0x300A, 0x00C2, "LO");
        /// <summary>(300A,00C3) BeamDescription.</summary>
        public static readonly DicomTag BeamDescription = Known(0x300A, 0x00C3, "ST");
        /// <summary>(300A,00C4) BeamType.</summary>
        public static readonly DicomTag BeamType = Known(0x300A, 0x00C4, "CS");
        /// <summary>(300A,00C6) RadiationType.</summary>
        public static readonly DicomTag RadiationType = Known(0x300A, 0x00C6, "CS");
        /// <summary>(300A,00CE) TreatmentDeliveryType.</summary>
        public static readonly DicomTag TreatmentDeliveryType = Known(0x300A, 0x00CE, "CS");
        /// <summary>(300A,0111) ControlPointSequence.</summary>
        public static readonly DicomTag ControlPointSequence = Known(0x300A, 0x0111, "SQ");
        /// <summary>(300A,011F) GantryRotationDirection.</summary>
        public static readonly DicomTag GantryRotationDirection = Known(0x300A, 0x011F, "CS");
        /// <summary>(300C,0060) ReferencedStructureSetSequence.</summary>
        public static readonly DicomTag ReferencedStructureSetSequence = Known(0x300C, 0x0060, "SQ");
        /// <summary>(300E,0002) ApprovalStatus.</summary>
        public static readonly DicomTag ApprovalStatus = Known(0x300E, 0x0002, "CS");
        /// <summary>(300E,0004) ReviewDate.</summary>
        public static readonly DicomTag ReviewDate = Known(0x300E, 0x0004, "DA");
        /// <summary>(300E,0005) ReviewTime.</summary>
        public static readonly DicomTag ReviewTime = Known(0x300E, 0x0005, "TM");
        /// <summary>(300E,0008) ReviewerName.</summary>
        public static readonly DicomTag ReviewerName = Known(0x300E, 0x0008, "PN");
        /// <summary>(300A,0202) BrachyTreatmentType.</summary>
        public static readonly DicomTag BrachyTreatmentType = Known(0x300A, 0x0202, "CS");
        /// <summary>(300A,0230) ApplicationSetupSequence.</summary>
        public static readonly DicomTag ApplicationSetupSequence = Known(0x300A, 0x0230, "SQ");
        /// <summary>(300A,0234) ApplicationSetupNumber.</summary>
        public static readonly DicomTag ApplicationSetupNumber = Known(0x300A, 0x0234, "IS");
        /// <summary>(300A,0236) ApplicationSetupName.</summary>
        public static readonly DicomTag ApplicationSetupName = Known(0x300A, 0x0236, "LO");
        /// <summary>(300A,0232) ApplicationSetupType.</summary>
        public static readonly DicomTag ApplicationSetupType = Known(0x300A, 0x0232, "CS");
        /// <summary>(3006,0002) StructureSetLabel.</summary>
        public static readonly DicomTag StructureSetLabel = Known(0x3006, 0x0002, "SH");
        /// <summary>(3006,0004) StructureSetName.</summary>
        public static readonly DicomTag StructureSetName = Known(0x3006, 0x0004, "LO");
        /// <summary>(3006,0006) StructureSetDescription.</summary>
        public static readonly DicomTag StructureSetDescription = Known(0x3006, 0x0006, "ST");
        /// <summary>(3006,0008) StructureSetDate.</summary>
        public static readonly DicomTag StructureSetDate = Known(0x3006, 0x0008, "DA");
        /// <summary>(3006,0009) StructureSetTime.</summary>
        public static readonly DicomTag StructureSetTime = Known(0x3006, 0x0009, "TM");
        /// <summary>(3006,0010) ReferencedFrameOfReferenceSequence.</summary>
        public static readonly DicomTag ReferencedFrameOfReferenceSequence = Known(0x3006, 0x0010, "SQ");
        /// <summary>(3006,0012) RTReferencedStudySequence.</summary>
        public static readonly DicomTag RTReferencedStudySequence = Known(0x3006, 0x0012, "SQ");
        /// <summary>(3006,0014) RTReferencedSeriesSequence.</summary>
        public static readonly DicomTag RTReferencedSeriesSequence = Known(0x3006, 0x0014, "SQ");
        /// <summary>(3006,0016) ContourImageSequence.</summary>
        public static readonly DicomTag ContourImageSequence = Known(0x3006, 0x0016, "SQ");
        /// <summary>(3006,0020) StructureSetROISequence.</summary>
        public static readonly DicomTag StructureSetROISequence = Known(0x3006, 0x0020, "SQ");
        /// <summary>(3006,0022) ROINumber.</summary>
        public static readonly DicomTag ROINumber = Known(0x3006, 0x0022, "IS");
        /// <summary>(3006,0024) ReferencedFrameOfReferenceUID.</summary>
        public static readonly DicomTag ReferencedFrameOfReferenceUID = Known(0x3006, 0x0024, "UI");
        /// <summary>(3006,0026) ROIName.</summary>
        public static readonly DicomTag ROIName = Known(0x3006, 0x0026, "LO");
        /// <summary>(3006,0036) ROIGenerationAlgorithm.</summary>
        public static readonly DicomTag ROIGenerationAlgorithm = Known(0x3006, 0x0036, "CS");
        /// <summary>(3006,0039) ROIContourSequence.</summary>
        public static readonly DicomTag ROIContourSequence = Known(0x3006, 0x0039, "SQ");
        /// <summary>(3006,002A) ROIDisplayColor.</summary>
        public static readonly DicomTag ROIDisplayColor = Known(0x3006, 0x002A, "IS");
        /// <summary>(3006,0040) ContourSequence.</summary>
        public static readonly DicomTag ContourSequence = Known(0x3006, 0x0040, "SQ");
        /// <summary>(3006,0042) ContourGeometricType.</summary>
        public static readonly DicomTag ContourGeometricType = Known(0x3006, 0x0042, "CS");
        /// <summary>(3006,0046) NumberOfContourPoints.</summary>
        public static readonly DicomTag NumberOfContourPoints = Known(0x3006, 0x0046, "IS");
        /// <summary>(3006,0050) ContourData.</summary>
        public static readonly DicomTag ContourData = Known(0x3006, 0x0050, "DS");
        /// <summary>(3006,0084) ReferencedROINumber.</summary>
        public static readonly DicomTag ReferencedROINumber = Known(0x3006, 0x0084, "IS");
        /// <summary>(3006,0080) RTROIObservationsSequence.</summary>
        public static readonly DicomTag RTROIObservationsSequence = Known(0x3006, 0x0080, "SQ");
        /// <summary>(3006,0082) ObservationNumber.</summary>
        public static readonly DicomTag ObservationNumber = Known(0x3006, 0x0082, "IS");
        /// <summary>(3006,00A4) RTROIInterpretedType.</summary>
        public static readonly DicomTag RTROIInterpretedType = Known(0x3006, 0x00A4, "CS");
        /// <summary>(3006,00A6) ROIInterpreter.</summary>
        public static readonly DicomTag ROIInterpreter = Known(0x3006, 0x00A6, "PN");
        /// <summary>(3002,0002) RTImageLabel.</summary>
        public static readonly DicomTag RTImageLabel = Known(0x3002, 0x0002, "SH");
        /// <summary>(3002,0004) RTImageDescription.</summary>
        public static readonly DicomTag RTImageDescription = Known(0x3002, 0x0004, "ST");
        /// <summary>(3002,000C) RTImagePlane.</summary>
        public static readonly DicomTag RTImagePlane = Known(0x3002, 0x000C, "CS");
        /// <summary>(0008,0008) ImageType.</summary>
        public static readonly DicomTag ImageType = Known(0x0008, 0x0008, "CS");
        /// <summary>(300A,012C) IsocenterPosition.</summary>
        public static readonly DicomTag IsocenterPosition = Known(0x300A, 0x012C, "DS");
        /// <summary>(0008,0020) StudyDate.</summary>
        public static readonly DicomTag StudyDate = Known(0x0008, 0x0020, "DA");
        /// <summary>(0008,0030) StudyTime.</summary>
        public static readonly DicomTag StudyTime = Known(0x0008, 0x0030, "TM");
        /// <summary>(0008,1030) StudyDescription.</summary>
        public static readonly DicomTag StudyDescription = Known(0x0008, 0x1030, "LO");
        /// <summary>(0008,0005) SpecificCharacterSet.</summary>
        public static readonly DicomTag SpecificCharacterSet = Known(0x0008, 0x0005, "CS");
        /// <summary>(0002,0010) TransferSyntaxUID.</summary>
        public static readonly DicomTag TransferSyntaxUID = Known(0x0002, 0x0010, "UI");
        /// <summary>(0002,0002) MediaStorageSOPClassUID.</summary>
        public static readonly DicomTag MediaStorageSOPClassUID = Known(0x0002, 0x0002, "UI");
        /// <summary>(0002,0003) MediaStorageSOPInstanceUID.</summary>
        public static readonly DicomTag MediaStorageSOPInstanceUID = Known(0x0002, 0x0003, "UI");
        /// <summary>(FFFE,E000) Item.</summary>
        public static readonly DicomTag Item = Known(0xFFFE, 0xE000, "NONE");
        /// <summary>(FFFE,E00D) ItemDelimitationItem.</summary>
        public static readonly DicomTag ItemDelimitationItem = Known(0xFFFE, 0xE00D, "NONE");
        /// <summary>(FFFE,E0DD) SequenceDelimitationItem.</summary>
        public static readonly DicomTag SequenceDelimitationItem = Known(0xFFFE, 0xE0DD, "NONE");

        /// <summary>Equal when group and element are equal.</summary>
        public bool Equals(DicomTag _other)
        {
            return !(_other is null) && _other.Group == Group && _other.Element == Element;
        }

        /// <summary>Equal when group and element are equal.</summary>
        public override bool Equals(object _other)
        {
            return Equals(_other as DicomTag);
        }

        /// <summary>Group and element packed.</summary>
        public override int GetHashCode()
        {
            return (Group << 16) | Element;
        }

        /// <summary>Orders by group, then element.</summary>
        public int CompareTo(DicomTag _other)
        {
            return ((uint)GetHashCode()).CompareTo((uint)_other.GetHashCode());
        }

        /// <summary>"(gggg,eeee)" in hexadecimal.</summary>
        public override string ToString()
        {
            return string.Format("({0:x4},{1:x4})", Group, Element);
        }

        /// <summary>Equal when group and element are equal (null-safe).</summary>
        public static bool operator ==(DicomTag _a, DicomTag _b)
        {
            return _a is null ? _b is null : _a.Equals(_b);
        }

        /// <summary>Not equal.</summary>
        public static bool operator !=(DicomTag _a, DicomTag _b)
        {
            return !(_a == _b);
        }

        // The VR of a tag in implicit VR: a known tag's, UL for group lengths, else null.
        internal static string KnownVR(ushort _group, ushort _element)
        {
            if (mKnownVRs.TryGetValue(((uint)_group << 16) | _element, out string vr))
                return vr;
            return _element == 0 ? "UL" : null;
        }

        /// <summary>
        /// Only the tags declared in this class get a VR for implicit VR reading; fo-dicom's
        /// DicomTag draws on a full data dictionary covering every standard tag.
        /// </summary>
        private static DicomTag Known(ushort _group, ushort _element, string _vr)
        {
            mKnownVRs[((uint)_group << 16) | _element] = _vr;
            return new DicomTag(_group, _element);
        }
    }
}
