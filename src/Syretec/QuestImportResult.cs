namespace Syretec
{
    /// <summary>A validated quest ready to save, or the reason one could not be made.</summary>
    public sealed class QuestImportResult
    {
        public bool Success;

        /// <remarks>
        /// Null on failure: no draft reached the store.
        /// </remarks>
        public UserQuestRecord Record;
        public QuestValidationReport Validation;
        public string Error;

        /// <summary>
        /// A failed import. No partially-validated draft reached the store, and no usable record
        /// exists; <see cref="Record"/> is null and callers should check <see cref="Success"/>.
        /// </summary>
        public static QuestImportResult Failed(string error, QuestValidationReport validation = null)
        {
            // Validation is set only when a report exists, so a parse failure leaves it null.
            return new QuestImportResult { Success = false, Error = error, Validation = validation };
        }
    }
}
