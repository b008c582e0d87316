/*
 * Declares the option enums used across the back end, plus three helpers that recover the number
 * carried in an enum member's name. Each helper cuts a fixed prefix off the member name and parses
 * the digits that remain, so it relies on every member of its enum following that naming pattern.
 */
using System;


namespace CVABackEnd
{
    public static class Enumerations
    {

        public enum HiPassFilterEnum { None, HP_0p5Hz, HP_2Hz };
        /// <summary>
        /// Auto is set to -1 so that None keeps the value 0 and LP_2kHz the value 1.
        /// </summary>
        public enum LoPassFilterEnum { Auto = -1, None, LP_2kHz };
        public enum TimeAverageEnum { None, Linear };
        public enum ProcessAverageEnum { Linear, RMS, Peak_Hold, Time, DCrest, gCrest };
        public enum DetectionEnum { None, Peak_Peak, Peak, RMS };
        /// <summary>
        /// CollectTrace parses TraceWindow names into this enum, so its names must match.
        /// </summary>
        public enum WindowEnum { Hanning, Hamming, Rectangular, FlatTop };
        public enum OverlapEnum { Overlap_0, Overlap_25, Overlap_50, Overlap_75 };
        public enum DemodEnum { None, D50_200, D50_500, D100_2k, D200_1k, D200_2k, D600_2k, D1k_2k, D2k_4k, D4k_8k, D2k_5k, D2k_10k, D5k_20k };
        public enum FMaxEnum { FM_50, FM_100, FM_200, FM_500, FM_1000, FM_2000, FM_5000, FM_10000, FM_20000 };
        public enum LinesEnum { L100, L200, L400, L800, L1600, L3200, L6400, L12800 };
        /// <summary>
        /// Runs in the same order as Device.Gains, so a member's value is the gain index that
        /// GainToIndex returns for that gain.
        /// </summary>
        public enum GainEnum { X1, X2, X5, X10, X20, X50, X100, X200 };
        public enum ReadingTypeEnum { Spectra, Time };
        public enum InputTypeEnum { ICP, AC, DC };
        public enum ACSourceEnum { ICP_X, ICP_Y, ICP_Z, AC_0 };
        public enum SubchannelEnum { Default, X, Y, Z };
        public enum SignalPathEnum { DC, AC_No_LPF, AC_LPF, AC_DEMOD1_LPF, AC_DEMOD2_LPF, AC_DEMOD3_LPF };
        /// <summary>
        /// Members are numbered from 0 in declared order, so Name is 0 and DataStarts is 23, one
        /// past Collect.
        /// </summary>
        public enum CSVColumns { Name, ShapeCar, FreqCar, AmpCarPercent,
                                 ShapeMod, FreqMod, ModPercent,
                                FreqPulse, DutyPulse, FEChannel, FEBuffer, BPFilter,
                                Enveloper, LPFilter, HPFilter, DCSelect, Gain, TachoEnable,
                                  Bandwidth, Lines, ProcessAverages, TimeAverages
                                  ,Collect, DataStarts
        };

        public enum DeviceVariantEnum { Embedded_A, Embedded_B, Inline_A, Wireless_A };
        public enum PhysicalUnitsEnum { Default, mps2, g, mmps, ips, um, mil };
        /// <summary>
        /// Good is the first member and so has the value 0; every other member is a distinct
        /// nonzero value.
        /// </summary>
        public enum ExceptionEnum
        {
            Good, FailedToOpenDevice, MeasurementReferenceIsNull,
            NormalMeasurementsMustHaveExactlyOneSpecification,
            DemodSelectionIsNotSupportedForThisDeviceVariant,
            HiPassFilterSelectionIsNotSupportedForDCInputType,
            LoPassFilterSelectionIsNotSupportedForDCInputType,
            DemodSelectionIsNotSupportedForDCInputType,
            SubchannelSelectionIsNotSupportedForDCInputType,
            InputTypeSelectedIsNotSupported,
            SensorUnitsAndTraceUnitsHaveUnmatchedDefault,
            InternalTracesCollectionReferenceIsNull,
            ParentMeasurementReferenceIsNull,
            SensorToTraceUnitConversionIsASimpleScalingOperationSimpleConversionsAreNotSupported,
            SensorUnitsAreMoreHighlyIntegratedThanTraceUnitsConversionIsNotSupported,
            SpecificationObjectIsNull,
            CollectionFailedAfterRetriesExceeded,
            DCMeasurementIsNotSupportedForThisDeviceVariant,
            InputTypeMustBeICPForThisDeviceVariant,
            SubchannelMustBeDefaultForThisDeviceVariant,
            SubChannelMustBeDefaultForACMeasurement,
            MeasurementFunctionNormalMustSelectDefaultSubchannel,
            MeasurementFunctionNormalMustSelectParticularSubchannel,
            MeasurementFunctionIsNotSupported,
            TriaxMeasurementsMustHaveExactlyThreeSpecifications,
            SensorSensitivityMustBeZeroForEmbeddedDeviceVariants,
            SensorDCOffsetMustBeZeroForEmbeddedDeviceVariants,
            CollectionFailedAfterRetriesExceededEx
        };

        public enum FunctionsEnum { Normal, Orbit, Coast_Down, Run_Up, Triax, BumpTest };

        /// <summary>
        /// Drops the "Overlap_" prefix and parses the remaining digits, so Overlap_25 gives 25.
        /// </summary>
        public static int OverlapValue(OverlapEnum overlap)
        {
            return int.Parse(overlap.ToString().Substring("Overlap_".Length));
        }

        /// <summary>
        /// Drops the leading letter, so L1600 gives 1600 and L12800 gives 12800.
        /// </summary>
        public static int LinesValue(LinesEnum lines)
        {
            return int.Parse(lines.ToString().Substring(1));
        }

        /// <summary>
        /// Drops the "FM_" prefix, so FM_5000 gives 5000 and FM_50 gives 50.
        /// </summary>
        public static int FMaxValue(FMaxEnum fmax)
        {
            return int.Parse(fmax.ToString().Substring("FM_".Length));
        }

    }
}
