/*
 * Collects quest validation problems into an error list and a warning list, where only errors make
 * the report invalid, and renders a one-line summary. Each issue pairs a code and path with a
 * keyed message and named parameters.
 */
using System.Collections.Generic;

namespace Syretec
{
    public sealed class QuestValidationReport
    {
        public readonly List<QuestValidationIssue> Errors = new List<QuestValidationIssue>();
        public readonly List<QuestValidationIssue> Warnings = new List<QuestValidationIssue>();

        /// <summary>
        /// Warnings never affect validity, so a report with only warnings still counts as valid.
        /// </summary>
        public bool IsValid => Errors.Count == 0;

        public void AddError(QuestValidationCode code, string path, string messageKey,
            params (string, object)[] parameters)
        {
            Errors.Add(new QuestValidationIssue(code, path, new CreatorMessage(messageKey, parameters)));
        }

        public void AddWarning(QuestValidationCode code, string path, string messageKey,
            params (string, object)[] parameters)
        {
            Warnings.Add(new QuestValidationIssue(code, path, new CreatorMessage(messageKey, parameters)));
        }

        public string Summarize()
        {
            if (IsValid && Warnings.Count == 0) return "valid";
            var first = System.Linq.Enumerable.FirstOrDefault(Errors)?.ToString();
            // Example: one error and two warnings give "1 error(s), 2 warning(s) — first: " plus
            // that error's text. Warnings alone add no "first" part.
            return $"{Errors.Count} error(s), {Warnings.Count} warning(s)" + (first != null ? " — first: " + first : "");
        }
    }
}
