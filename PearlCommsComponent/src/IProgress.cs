namespace PearlCommsComponent
{
    /// <summary>
    /// Interface for interacting with progress things back in the original program
    /// </summary>
    public interface DataLinkClient
    {
        /// <summary>
        /// Sort of a calculated waitstate where we yield time back to the program to do other things.
        /// </summary>
        void DoEvents();
    }


    public interface IProgressWorker
    {
        /// <summary>
        /// Called when the job ends, separate from the step updates.
        /// </summary>
        void OnFinished();
        string GetDialogInfo();
        void OnUpdateStatusMessage( string message);

        /// <summary>
        /// stepNo counts up toward totalSteps for a determinate progress display.
        /// </summary>
        void RecordStepXofY( string label, int stepNo, int totalSteps );

        /// <summary>
        /// For steps whose length is not known ahead of time.
        /// </summary>
        void UpdateIndeterminateStep( string description);

        /// <summary>
        /// Polled by the worker so that it can stop early when the user cancels.
        /// </summary>
        bool IsInterrupted();
    }
}
