/*
 * Holds flow rate and daily and monthly usage for a meter, each with a driver-set capability flag
 * and a reported flag that the value setter raises; isPresent summarizes the capabilities.
 */
namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Contains water meter data
    /// </summary>
    public class SOLNOTECWaterMeter
    {
        private double _flowRate;
        private double _usageToday;
        private double _usageMonth;

        private bool _hasFlowRate;
        /// <summary>
        /// Reported flags change only through the private report helpers, which the setters always
        /// call with true, so a flag never returns to false once its value is written, even if the
        /// value was zero.
        /// </summary>
        private bool _flowRateReported;
        private bool _hasUsageToday;
        private bool _usageTodayReported;
        private bool _hasUsageMonth;
        private bool _usageMonthReported;

        /// <summary>
        /// Create water meter device
        /// </summary>
        public SOLNOTECWaterMeter() { }

        public bool hasFlowRate { get => _hasFlowRate; set => _hasFlowRate = value; }
        public double flowRate
        {
            get => _flowRate; set
            {
                _flowRate = value;
                reportFlowRate(true);
            }
        }
        public bool flowRateReported { get => _flowRateReported; }
        void reportFlowRate(bool reported) { _flowRateReported = reported; }


        public bool hasUsageToday { get => _hasUsageToday; set => _hasUsageToday = value; }
        public double usageToday
        {
            get => _usageToday; set
            {
                _usageToday = value;
                reportUsageToday(true);
            }
        }
        public bool usageTodayReported { get => _usageTodayReported; }
        void reportUsageToday(bool reported) { _usageTodayReported = reported; }


        public bool hasUsageMonth { get => _hasUsageMonth; set => _hasUsageMonth = value; }
        public double usageMonth
        {
            get => _usageMonth; set
            {
                _usageMonth = value;
                reportUsageMonth(true);
            }
        }
        public bool usageMonthReported { get => _usageMonthReported; }
        void reportUsageMonth(bool reported) { _usageMonthReported = reported; }

        /// <summary>
        /// Depends only on the has-flags, so a meter counts as present before any reading has been
        /// reported; with all three flags false it is absent.
        /// </summary>
        public bool isPresent { get => hasFlowRate || hasUsageToday || hasUsageMonth; }
    }
}
