using System;

namespace FiscalPrinterEpsonFP90III.DataClasses
{
    public class CustomBuilderResponse
    {

        #region Private Members
        private bool _skip = false;
        #endregion

        #region Public Properties
        public bool Processed { get; set; }
        public bool Skip
        {
            // Skip reads true only when Processed is also true, so a stored skip flag has no
            // effect on an unprocessed response. For example, after SetError(5, "x", true, false)
            // Skip reads false.
            get { return Processed && _skip; }
            set { _skip = value; }
        }
        public int Result { get; set; }
        public string Description { get; set; }

        #endregion

        #region Constructors & Destructors
        public CustomBuilderResponse(bool processed = false)
        {
            Processed = processed;
            Skip = false;
            Result = 0;
            Description = string.Empty;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Set the <see cref="CustomBuilderResponse"/> values with error operation
        /// </summary>
        /// <param name="errorValue"><see cref="CustomBuilderResponse.Result"/> value</param>
        /// <param name="errorDescription"><see cref="CustomBuilderResponse.Description"/> value</param>
        /// <param name="skip"><see cref="CustomBuilderResponse.Skip"/> value</param>
        /// <param name="processed"><see cref="CustomBuilderResponse.Processed"/> value</param>
        public void SetError(int errorValue, string errorDescription, bool skip = false, bool processed = true)
        {
            Result = errorValue;
            Description = errorDescription;
            // Setting Skip before Processed is fine here, because the getter combines both flags
            // at read time rather than at assignment.
            Skip = skip;
            Processed = processed;
        }

        /// <summary>
        /// Override of ToString method to describe the response object
        /// </summary>
        /// <returns>String representation of response object</returns>
        public override string ToString()
        {
            return string.Format("Custom Builder Response - Processed: {0}, Skip: {1}, Result: {2}, Description: {3}",
                Processed, Skip, Result, Description);
        }

        #endregion

    }
}
