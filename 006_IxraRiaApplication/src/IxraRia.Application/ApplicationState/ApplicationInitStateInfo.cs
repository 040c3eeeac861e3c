namespace IxraRia.Application.ApplicationState
{
    /// <summary>
    /// Application init state info.
    /// </summary>
    public class ApplicationInitStateInfo
    {
        /// <summary>
        /// Gets or sets error.
        /// </summary>
        /// <value>The error.</value>
        public Exception Error { get; set; }

        /// <summary>
        /// Gets or sets value.
        /// </summary>
        /// <value>The value.</value>
        public ApplicationInitState Value { get; set; } = ApplicationInitState.Default;
    }
}
