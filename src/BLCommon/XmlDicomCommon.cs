using System.Collections.Generic;

namespace BLCommon
{
    /// <summary>
    /// Shared DICOM helpers of the database part.
    /// </summary>
    public static class XmlDicomCommon
    {
        /// <summary>
        /// The defined terms of Modality (0008,0060) for modalities that produce images.
        /// </summary>
        private static readonly HashSet<string> mImageModalities = new HashSet<string>
        {
            "BDUS", "BI", "CR", "CT", "DG", "DX", "ES", "GM", "IO", "IVOCT", "IVUS", "LS", "MG", "MR", "NM",
            "OCT", "OP", "OPT", "OT", "PT", "PX", "RF", "RG", "SM", "TG", "US", "XA", "XC"
        };

        /// <summary>
        /// RTDOSE, RTPLAN, RTSTRUCT and RTIMAGE give Dose, Plan, StructureSet and RTImage; an image
        /// modality (CT, MR, PT, ...) gives Image; anything else, null included, gives Unknown.
        /// Codes compare case-sensitively, as DICOM writes them in capitals.
        /// </summary>
        public static ObjectType GetObjectType(this string _modality)
        {
            switch (_modality)
            {
                case "RTDOSE":
                    return ObjectType.Dose;
                case "RTPLAN":
                    return ObjectType.Plan;
                case "RTSTRUCT":
                    return ObjectType.StructureSet;
                case "RTIMAGE":
                    return ObjectType.RTImage;
                case null:
                    return ObjectType.Unknown;
            }

            return mImageModalities.Contains(_modality) ? ObjectType.Image : ObjectType.Unknown;
        }
    }
}
