namespace Agilent.MassSpectrometry.DataAnalysis
{
    /// <summary>
    /// Data Access Class for BDA Event firing and re-wiring to Core event firing
    /// </summary>
    internal class BDAEventSink
    {
        private DataAccess m_DataAccessRef;
        private IBDAEvents m_BDAEvents;
        private int m_CurrentProgressCompleteRef = 0;
        private int m_BDATotalAvailablePercent = 100;
        
        public BDAEventSink (DataAccess dataAccess, IBDAEvents bdaEvent)
        {
            m_DataAccessRef = dataAccess;
            m_BDAEvents = bdaEvent;

            // The handler stays attached until StopTrackingProgress runs. Removing a newly built
            // delegate there still works, because delegates compare equal when they have the same
            // target and method.
            m_BDAEvents.ProgressEvent += new BDAProgressEventHandler(this.OnFunctionProgressEvent);           
        }

        private void OnFunctionProgressEvent(object sender, BDAProgressEventArgs args)
        {
            if (args.ProgressStage == ProgressStage.CallingFunction)
            {
                int bdaValue = args.PercentComplete;
                // The BDA percentage is scaled into the tracked span and offset by the core
                // progress. Example: core 20, span 50 and BDA 40 gives 20 + 40*50/100 = 40.
                // Integer division truncates, so BDA 1 in a span of 50 adds nothing.
                int calculatedTotalReportingProgress = m_CurrentProgressCompleteRef + (bdaValue * m_BDATotalAvailablePercent)/ 100;
                // A total of zero or less is never forwarded.
                if (calculatedTotalReportingProgress > 0)  
                {
                    m_DataAccessRef.NotifyFunctionProgress(ProgressStage.CallingFunction, args.StageMessage, calculatedTotalReportingProgress);  
                }
            }
        }

        /// <summary>
        /// Initilaizes tracking of progrss. After initilaization, any progress event reported by the BDA will be tracked between the input range
        /// </summary>
        /// <param name="start">The starting percentage</param>
        /// <param name="end">The ending percentage</param>
        /// <param name="curCorePercProgressComplete">Current Core Progress, need to pass it as reference so that it is updated</param>
        public void InitializeTrackingProgress(int start, int end, ref int curCorePercProgressComplete)
        {
            // Only the width of the range is kept. The offset comes from the current core
            // progress, not from start.
            m_BDATotalAvailablePercent = end - start;
            m_CurrentProgressCompleteRef = curCorePercProgressComplete;
        }
        
        public void StopTrackingProgress()
        {
            m_BDAEvents.ProgressEvent -= new BDAProgressEventHandler(this.OnFunctionProgressEvent);
        }

    }
}
