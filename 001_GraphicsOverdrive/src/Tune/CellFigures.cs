namespace GraphicsOverdrive.Tune
{
    /// <summary>
    /// The side figures of one table cell, sampled while its frames are counted: the peak video
    /// memory used and the latest budget, and sums for the ray-tracing GPU time and the frame
    /// generation rates (averaged by their counts).
    /// </summary>
    internal struct CellFigures
    {
        public bool HasVram;
        public float VramUsedMB;
        public float VramBudgetMB;
        public double RtSum;
        public int RtCount;
        public double FgRealSum;
        public double FgGeneratedSum;
        public int FgCount;
    }
}
