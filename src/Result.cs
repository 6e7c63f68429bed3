namespace Wave
{
    /// <summary>
    /// What one match leaves behind: the trims it applied, the shared spectrogram and cepstrogram
    /// scales, and the figures the main window shows and reports.
    /// </summary>
    public class Result
    {
        public int trimFront;
        public int trimEnd;
        public double spectrogram_av;
        public double spectrogram_mxv;
        public double cepstrogram_av;
        public double cepstrogram_mxv;

        /// <summary>
        /// Delay of the comparison against the reference, in samples.
        /// </summary>
        public double offset;
        /// <summary>
        /// Growth of that delay in parts per million of the elapsed samples.
        /// </summary>
        public double driftPPM;
        /// <summary>
        /// Gain applied to the comparison to match the reference, in dB.
        /// </summary>
        public double gain;
        public bool inverted;
        public double rmsDelta;
        public double rmsA;
        public double nullDepth;
    }
}
