/*
 * Stores air-quality readings, each with a freely settable has flag, a value, and a Reported flag
 * that any assignment to the value turns on. VOC is kept in ppb, with a voc view scaled by 1000,
 * and isPresent tells whether any measurement or warning is offered.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECAirQuality
    {
        private long indexValue;
        private long vocPpbValue;
        private long carbonDioxideValue;
        private long carbonMonoxideValue;
        private long radonValue;
        private long pm10Value;
        private long pm2p5Value;
        /// <summary>
        /// Both warning lists start empty, and the setters replace the list object rather than
        /// copying its items.
        /// </summary>
        private List<string> supportedWarningList = new List<string>();
        private List<string> activeWarningList = new List<string>();

        public bool hasIndex { get; set; }

        public long index
        {
            get { return indexValue; }
            set
            {
                indexValue = value;
                // Reported flags only ever turn on, since only these setters write them and
                // nothing resets them; setting 0 still counts as reported.
                indexReported = true;
            }
        }

        public bool indexReported { get; private set; }

        public bool hasVoc { get; set; }

        public long vocPpb
        {
            get { return vocPpbValue; }
            set
            {
                vocPpbValue = value;
                vocReported = true;
            }
        }

        public long voc
        {
            // Divides ppb by 1000 and rounds with Math.Round's default to-even rule, e.g. 1500
            // gives 2, 2500 gives 2 and 1499 gives 1.
            get { return (long)Math.Round(vocPpbValue / 1000d); }
            // Writing goes through vocPpb, so it also sets vocReported and only stores whole
            // thousands, e.g. 3 stores 3000.
            set { vocPpb = value * 1000L; }
        }

        public bool vocReported { get; private set; }

        public bool hasCarbonDioxide { get; set; }

        public long carbonDioxide
        {
            get { return carbonDioxideValue; }
            set
            {
                carbonDioxideValue = value;
                carbonDioxideReported = true;
            }
        }

        public bool carbonDioxideReported { get; private set; }

        public bool hasCarbonMonoxide { get; set; }

        public long carbonMonoxide
        {
            get { return carbonMonoxideValue; }
            set
            {
                carbonMonoxideValue = value;
                carbonMonoxideReported = true;
            }
        }

        public bool carbonMonoxideReported { get; private set; }

        public bool hasRadon { get; set; }

        public long radon
        {
            get { return radonValue; }
            set
            {
                radonValue = value;
                radonReported = true;
            }
        }

        public bool radonReported { get; private set; }

        public bool hasPm10 { get; set; }

        public long pm10
        {
            get { return pm10Value; }
            set
            {
                pm10Value = value;
                pm10Reported = true;
            }
        }

        public bool pm10Reported { get; private set; }

        public bool hasPm2p5 { get; set; }

        public long pm2p5
        {
            get { return pm2p5Value; }
            set
            {
                pm2p5Value = value;
                pm2p5Reported = true;
            }
        }

        public bool pm2p5Reported { get; private set; }

        public List<string> supportedWarnings
        {
            get { return supportedWarningList; }
            set { supportedWarningList = value; }
        }

        public List<string> activeWarnings
        {
            get { return activeWarningList; }
            set { activeWarningList = value; }
        }

        public bool isPresent
        {
            get
            {
                // Only the has flags and supported warnings count; Reported flags and active
                // warnings never make the reading present.
                return hasIndex || hasVoc || hasCarbonDioxide || hasCarbonMonoxide || hasRadon || hasPm10 || hasPm2p5 || supportedWarnings.Count > 0;
            }
        }
    }
}
