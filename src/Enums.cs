/*
 * Names the properties, their elements and their interface kinds, which the property classes are
 * keyed on, plus categories of sensor, device and driver.
 */
namespace ImageSource
{
    /// <summary>
    /// MakeGuid hashes each member's name, so renaming a member changes the GUID of the property
    /// built for it, and earlier saved device states no longer match it.
    /// </summary>
    public enum PropertyID
    {
        BinningSkipping,
        VideoNorm,
        InputChannel,
        VideoFormat,
        Framerate,
        Exposure,
        Gain,
        WhiteBalance,
        TriggerMode,
        HighlightReduction,
        MultiFrameOutputMode,
        Brightness,
        Contrast,
        Hue,
        Saturation,
        Gamma,
        Sharpness,
        Denoise,
        ToneMapping,
        ColorMatrix,
        Stacking,
        PerspectiveCorrection,
        Vignetting,
        Shading,
        Polarization,
        SmoothMotion,
        DebugOverlay,
        FilterPipelineProperty
    }

    /// <summary>
    /// ElementGuid hashes these names in the same way, so every member here, the Vingetting ones
    /// included, must keep its exact spelling for saved element GUIDs to match.
    /// </summary>
    public enum PropertyElementID
    {
        Unknown,
        Value,
        Auto,
        OnePush,
        AutoReference,
        SoftwareTrigger,
        TriggerPolarity,
        BufferCount,
        Stacking,
        WhiteBalanceRed,
        WhiteBalanceBlue,
        ToneMappingIntensity,
        ToneMappingContrast,
        ToneMapping16Bit,
        ColorMatrixRR,
        ColorMatrixRG,
        ColorMatrixRB,
        ColorMatrixGR,
        ColorMatrixGG,
        ColorMatrixGB,
        ColorMatrixBR,
        ColorMatrixBG,
        ColorMatrixBB,
        PerspectiveCorrectionStrength,
        PerspectiveCorrectionOffsetX,
        PerspectiveCorrectionOffsetY,
        VingettingPower,
        VingettingLowerBound,
        VingettingHigherBound,
        VingettingInner,
        ViewMode
    }

    /// <summary>
    /// Each interface class passes one of these to its base constructor: Range for int values,
    /// Absolute1 for doubles, Switch for booleans, MapStrings for string lists and Button for push
    /// actions.
    /// </summary>
    public enum PropertyInterfaceID
    {
        Range,
        Absolute1,
        Switch,
        MapStrings,
        Button
    }

    /// <summary>
    /// BayerPatternInfo returns RGGB for any sensor it does not list.
    /// </summary>
    public enum BayerFormat
    {
        MONO,
        BGGR,
        GBRG,
        GRBG,
        RGGB,
        NONE
    }

    public enum DeviceClass
    {
        UNKNOWN,
        UVC,
        USB3,
        USBCONVERTER_CONEXANT,
        HDSDI
    }

    public enum DeviceType
    {
        Unknown,
        Sensor_Mono,
        Sensor_Bayer
    }

    public enum DriverClass
    {
        Unknown,
        UVC
    }
}
