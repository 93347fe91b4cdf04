namespace NinjaTrader.Custom {
    public partial class Resource {
        
        public static string ShowLastLine {
            get {
                return ResourceManager.GetString("ShowLastLine", resourceCulture);
            }
        }
        
        public static string ShowLow {
            get {
                return ResourceManager.GetString("ShowLow", resourceCulture);
            }
        }
        
        public static string ShowOpen {
            get {
                return ResourceManager.GetString("ShowOpen", resourceCulture);
            }
        }
        
        public static string ShowPatternCount {
            get {
                return ResourceManager.GetString("ShowPatternCount", resourceCulture);
            }
        }
        
        public static string ShowPatternCountDescription {
            get {
                return ResourceManager.GetString("ShowPatternCountDescription", resourceCulture);
            }
        }
        
        public static string ShowPercent {
            get {
                return ResourceManager.GetString("ShowPercent", resourceCulture);
            }
        }
        
        public static string SignalPeriod {
            get {
                return ResourceManager.GetString("SignalPeriod", resourceCulture);
            }
        }
        
        public static string Slow {
            get {
                return ResourceManager.GetString("Slow", resourceCulture);
            }
        }
        
        public static string SlowLimit {
            get {
                return ResourceManager.GetString("SlowLimit", resourceCulture);
            }
        }
        
        public static string SlowPeriod {
            get {
                return ResourceManager.GetString("SlowPeriod", resourceCulture);
            }
        }
        
        public static string SmallAreaColor {
            get {
                return ResourceManager.GetString("SmallAreaColor", resourceCulture);
            }
        }
        
        public static string Smooth {
            get {
                return ResourceManager.GetString("Smooth", resourceCulture);
            }
        }
        
        public static string Smoothing {
            get {
                return ResourceManager.GetString("Smoothing", resourceCulture);
            }
        }
        
        public static string StochasticsD {
            get {
                return ResourceManager.GetString("StochasticsD", resourceCulture);
            }
        }
        
        public static string StochasticsK {
            get {
                return ResourceManager.GetString("StochasticsK", resourceCulture);
            }
        }
        
        public static string StockTwitsSentiment {
            get {
                return ResourceManager.GetString("StockTwitsSentiment", resourceCulture);
            }
        }
        
        public static string StockTwitsSentimentDescription {
            get {
                return ResourceManager.GetString("StockTwitsSentimentDescription", resourceCulture);
            }
        }
        
        public static string StockTwitsServiceName {
            get {
                return ResourceManager.GetString("StockTwitsServiceName", resourceCulture);
            }
        }
        
        public static string StockTwitsSignature {
            get {
                return ResourceManager.GetString("StockTwitsSignature", resourceCulture);
            }
        }
        
        public static string Strength {
            get {
                return ResourceManager.GetString("Strength", resourceCulture);
            }
        }
        
        public static string SumPeriod {
            get {
                return ResourceManager.GetString("SumPeriod", resourceCulture);
            }
        }
        
        public static string SuperDomColumnException {
            get {
                return ResourceManager.GetString("SuperDomColumnException", resourceCulture);
            }
        }
        
        public static string SwingHigh {
            get {
                return ResourceManager.GetString("SwingHigh", resourceCulture);
            }
        }
        
        public static string SwingLow {
            get {
                return ResourceManager.GetString("SwingLow", resourceCulture);
            }
        }
        
        public static string SwingSwingHighBarBarsAgoGreaterEqual {
            get {
                return ResourceManager.GetString("SwingSwingHighBarBarsAgoGreaterEqual", resourceCulture);
            }
        }
        
        public static string SwingSwingHighBarBarsAgoOutOfRange {
            get {
                return ResourceManager.GetString("SwingSwingHighBarBarsAgoOutOfRange", resourceCulture);
            }
        }
        
        public static string SwingSwingHighBarInstanceGreaterEqual {
            get {
                return ResourceManager.GetString("SwingSwingHighBarInstanceGreaterEqual", resourceCulture);
            }
        }
        
        public static string SwingSwingLowBarBarsAgoGreaterEqual {
            get {
                return ResourceManager.GetString("SwingSwingLowBarBarsAgoGreaterEqual", resourceCulture);
            }
        }
        
        public static string SwingSwingLowBarBarsAgoOutOfRange {
            get {
                return ResourceManager.GetString("SwingSwingLowBarBarsAgoOutOfRange", resourceCulture);
            }
        }
        
        public static string SwingSwingLowBarInstanceGreaterEqual {
            get {
                return ResourceManager.GetString("SwingSwingLowBarInstanceGreaterEqual", resourceCulture);
            }
        }
        
        public static string TCount {
            get {
                return ResourceManager.GetString("TCount", resourceCulture);
            }
        }
        
        public static string TextColor {
            get {
                return ResourceManager.GetString("TextColor", resourceCulture);
            }
        }
        
        public static string TextFont {
            get {
                return ResourceManager.GetString("TextFont", resourceCulture);
            }
        }
        
        public static string TextFontDescription {
            get {
                return ResourceManager.GetString("TextFontDescription", resourceCulture);
            }
        }
        
        public static string TextPosition_BottomLeft {
            get {
                return ResourceManager.GetString("TextPosition_BottomLeft", resourceCulture);
            }
        }
        
        public static string TextPosition_BottomRight {
            get {
                return ResourceManager.GetString("TextPosition_BottomRight", resourceCulture);
            }
        }
        
        public static string TextPosition_Center {
            get {
                return ResourceManager.GetString("TextPosition_Center", resourceCulture);
            }
        }
        
        public static string TextPosition_TopLeft {
            get {
                return ResourceManager.GetString("TextPosition_TopLeft", resourceCulture);
            }
        }
        
        public static string TextPosition_TopRight {
            get {
                return ResourceManager.GetString("TextPosition_TopRight", resourceCulture);
            }
        }
        
        public static string TextPositionFine_BottomLeft {
            get {
                return ResourceManager.GetString("TextPositionFine_BottomLeft", resourceCulture);
            }
        }
        
        public static string TextPositionFine_BottomMiddle {
            get {
                return ResourceManager.GetString("TextPositionFine_BottomMiddle", resourceCulture);
            }
        }
        
        public static string TextPositionFine_BottomRight {
            get {
                return ResourceManager.GetString("TextPositionFine_BottomRight", resourceCulture);
            }
        }
        
        public static string TextPositionFine_MiddleLeft {
            get {
                return ResourceManager.GetString("TextPositionFine_MiddleLeft", resourceCulture);
            }
        }
        
        public static string TextPositionFine_MiddleRight {
            get {
                return ResourceManager.GetString("TextPositionFine_MiddleRight", resourceCulture);
            }
        }
        
        public static string TextPositionFine_TopLeft {
            get {
                return ResourceManager.GetString("TextPositionFine_TopLeft", resourceCulture);
            }
        }
        
        public static string TextPositionFine_TopMiddle {
            get {
                return ResourceManager.GetString("TextPositionFine_TopMiddle", resourceCulture);
            }
        }
        
        public static string TextPositionFine_TopRight {
            get {
                return ResourceManager.GetString("TextPositionFine_TopRight", resourceCulture);
            }
        }
        
        public static string TickCounterBarError {
            get {
                return ResourceManager.GetString("TickCounterBarError", resourceCulture);
            }
        }
        
        public static string TickCounterTickCount {
            get {
                return ResourceManager.GetString("TickCounterTickCount", resourceCulture);
            }
        }
        
        public static string TickCounterTicksRemaining {
            get {
                return ResourceManager.GetString("TickCounterTicksRemaining", resourceCulture);
            }
        }
        
        public static string TrendLinesCurrentTrendLine {
            get {
                return ResourceManager.GetString("TrendLinesCurrentTrendLine", resourceCulture);
            }
        }
        
        public static string TrendLinesNotVisible {
            get {
                return ResourceManager.GetString("TrendLinesNotVisible", resourceCulture);
            }
        }
        
        public static string TrendLinesTrendLineBroken {
            get {
                return ResourceManager.GetString("TrendLinesTrendLineBroken", resourceCulture);
            }
        }
        
        public static string TrendLinesTrendLineHigh {
            get {
                return ResourceManager.GetString("TrendLinesTrendLineHigh", resourceCulture);
            }
        }
        
        public static string TrendLinesTrendLineLow {
            get {
                return ResourceManager.GetString("TrendLinesTrendLineLow", resourceCulture);
            }
        }
        
        public static string TrendStrength {
            get {
                return ResourceManager.GetString("TrendStrength", resourceCulture);
            }
        }
        
        public static string TrendStrengthDescription {
            get {
                return ResourceManager.GetString("TrendStrengthDescription", resourceCulture);
            }
        }
        
        public static string TRIXSignal {
            get {
                return ResourceManager.GetString("TRIXSignal", resourceCulture);
            }
        }
        
        public static string TwitterAuthHeader {
            get {
                return ResourceManager.GetString("TwitterAuthHeader", resourceCulture);
            }
        }
        
        public static string TwitterAuthText1 {
            get {
                return ResourceManager.GetString("TwitterAuthText1", resourceCulture);
            }
        }
        
        public static string TwitterAuthText2 {
            get {
                return ResourceManager.GetString("TwitterAuthText2", resourceCulture);
            }
        }
        
        public static string TwitterServiceName {
            get {
                return ResourceManager.GetString("TwitterServiceName", resourceCulture);
            }
        }
        
        public static string TwitterSignature {
            get {
                return ResourceManager.GetString("TwitterSignature", resourceCulture);
            }
        }
        
        public static string Unit {
            get {
                return ResourceManager.GetString("Unit", resourceCulture);
            }
        }
        
        public static string UpBarColor {
            get {
                return ResourceManager.GetString("UpBarColor", resourceCulture);
            }
        }
        
        public static string UseHighLow {
            get {
                return ResourceManager.GetString("UseHighLow", resourceCulture);
            }
        }
        
        public static string UserDefinedClose {
            get {
                return ResourceManager.GetString("UserDefinedClose", resourceCulture);
            }
        }
        
        public static string UserDefinedHigh {
            get {
                return ResourceManager.GetString("UserDefinedHigh", resourceCulture);
            }
        }
        
        public static string UserDefinedLow {
            get {
                return ResourceManager.GetString("UserDefinedLow", resourceCulture);
            }
        }
        
        public static string VFactor {
            get {
                return ResourceManager.GetString("VFactor", resourceCulture);
            }
        }
        
        public static string VolatilityPeriod {
            get {
                return ResourceManager.GetString("VolatilityPeriod", resourceCulture);
            }
        }
        
        public static string VolumeCounterBarError {
            get {
                return ResourceManager.GetString("VolumeCounterBarError", resourceCulture);
            }
        }
        
        public static string VolumeCounterVolumeCount {
            get {
                return ResourceManager.GetString("VolumeCounterVolumeCount", resourceCulture);
            }
        }
        
        public static string VolumeCounterVolumeRemaining {
            get {
                return ResourceManager.GetString("VolumeCounterVolumeRemaining", resourceCulture);
            }
        }
        
        public static string VolumeDivisor {
            get {
                return ResourceManager.GetString("VolumeDivisor", resourceCulture);
            }
        }
        
        public static string VolumeDown {
            get {
                return ResourceManager.GetString("VolumeDown", resourceCulture);
            }
        }
        
        public static string VolumeDownColor {
            get {
                return ResourceManager.GetString("VolumeDownColor", resourceCulture);
            }
        }
        
        public static string VolumeNeutralColor {
            get {
                return ResourceManager.GetString("VolumeNeutralColor", resourceCulture);
            }
        }
        
        public static string VolumeUp {
            get {
                return ResourceManager.GetString("VolumeUp", resourceCulture);
            }
        }
        
        public static string VolumeUpColor {
            get {
                return ResourceManager.GetString("VolumeUpColor", resourceCulture);
            }
        }
        
        public static string VOLVolume {
            get {
                return ResourceManager.GetString("VOLVolume", resourceCulture);
            }
        }
        
        public static string Width {
            get {
                return ResourceManager.GetString("Width", resourceCulture);
            }
        }
        
        public static string WilliamsPercentR {
            get {
                return ResourceManager.GetString("WilliamsPercentR", resourceCulture);
            }
        }
        
        public static string ZigZagDeviationValueError {
            get {
                return ResourceManager.GetString("ZigZagDeviationValueError", resourceCulture);
            }
        }
        
        public static string ZigZagHighBarBarsAgoOutOfRange {
            get {
                return ResourceManager.GetString("ZigZagHighBarBarsAgoOutOfRange", resourceCulture);
            }
        }
        
        public static string ZigZagHighBarInstanceGreaterEqual {
            get {
                return ResourceManager.GetString("ZigZagHighBarInstanceGreaterEqual", resourceCulture);
            }
        }
        
        public static string ZigZagLowBarBarsAgoOutOfRange {
            get {
                return ResourceManager.GetString("ZigZagLowBarBarsAgoOutOfRange", resourceCulture);
            }
        }
        
        public static string ZigZagLowBarInstanceGreaterEqual {
            get {
                return ResourceManager.GetString("ZigZagLowBarInstanceGreaterEqual", resourceCulture);
            }
        }
        
        public static string ZigZigHighBarBarsAgoGreaterEqual {
            get {
                return ResourceManager.GetString("ZigZigHighBarBarsAgoGreaterEqual", resourceCulture);
            }
        }
        
        public static string ZigZigLowBarBarsAgoGreaterEqual {
            get {
                return ResourceManager.GetString("ZigZigLowBarBarsAgoGreaterEqual", resourceCulture);
            }
        }
    }
}
