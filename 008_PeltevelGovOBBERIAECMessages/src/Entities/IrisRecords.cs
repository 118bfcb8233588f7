using System.Runtime.InteropServices;

namespace Peltevel.Gov.OBBERIA.EC.Entities
{
    /// <summary>
    /// ISO/IEC 19794-6:2005 iris image records. They are marshaled byte for byte with
    /// Marshal.StructureToPtr, so the layout is packed and the field order is the record's.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public class RecordHeader
    {
        /// <summary>
        /// "IIR" and "010", each written with its terminating zero in 4 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
        public string FormatId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
        public string FormatVersion;
    }

    /// <summary>
    /// The general header of an iris record: 45 bytes with the format id and version.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public class IirRecordHeader : RecordHeader
    {
        public int RecordLength;
        public short CaptureDeviceId;
        public byte NumEyes;
        public short RecordHeaderLength;
        public short IrisProperties;
        public short IrisDiameter;
        public short ImageFormat;
        public short Width;
        public short Height;
        public byte IntensityDepth;
        public byte ImageTranform;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string UniqueDeviceID;
    }

    public enum IrisSubtype : byte
    {
        SUBTYPE_UNDEF = 0,
        SUBTYPE_RIGHT = 1,
        SUBTYPE_LEFT = 2
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IirSubtypeHeader
    {
        public IrisSubtype Subtype;
        public short NumberOfImages;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IirImageHeader
    {
        public short ImageNumber;
        public byte Quality;
        public short Rotation;
        public short RotationUncertainty;
        public int ImageLength;
    }

    /// <summary>
    /// One eye of live video, 320x240 8-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IirOneVideoRecord
    {
        public IirRecordHeader Header;
        public IirSubtypeHeader EyeSubTypeHeader;
        public IirImageHeader EyeImageHeader;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 320 * 240)]
        public byte[] Eye;
    }

    /// <summary>
    /// Both eyes of live video, left first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IirTwoVideoRecord
    {
        public IirRecordHeader Header;
        public IirSubtypeHeader LeftEyeSubTypeHeader;
        public IirImageHeader LeftEyeImageHeader;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 320 * 240)]
        public byte[] LeftEye;
        public IirSubtypeHeader RightEyeSubTypeHeader;
        public IirImageHeader RightEyeImageHeader;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 320 * 240)]
        public byte[] RightEye;
    }

    /// <summary>
    /// One captured eye, 640x480 8-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IirOneSampleRecord
    {
        public IirRecordHeader Header;
        public IirSubtypeHeader EyeSubTypeHeader;
        public IirImageHeader EyeImageHeader;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 640 * 480)]
        public byte[] Eye;
    }

    /// <summary>
    /// Both captured eyes, left first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IirTwoSampleRecord
    {
        public IirRecordHeader Header;
        public IirSubtypeHeader LeftEyeSubTypeHeader;
        public IirImageHeader LeftEyeImageHeader;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 640 * 480)]
        public byte[] LeftEye;
        public IirSubtypeHeader RightEyeSubTypeHeader;
        public IirImageHeader RightEyeImageHeader;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 640 * 480)]
        public byte[] RightEye;
    }
}
