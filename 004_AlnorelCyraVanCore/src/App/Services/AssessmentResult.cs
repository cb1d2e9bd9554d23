namespace Alnorel.CyraVan.Core.App.Services
{
    /// <summary>
    /// Carries the paths of the assessment artifacts produced for a job, so callers
    /// can reference exactly the files produced.
    /// </summary>
    public sealed class AssessmentResult
    {
        /// <summary>
        /// Set only at construction through init accessors.
        /// </summary>
        public string PdfPath { get; init; }
        public string MarkdownPath { get; init; }
        public string ImagesZipPath { get; init; }

        /// <summary>
        /// The artifact intended for delivery.
        /// </summary>
        public string PrimaryPath { get; init; }

        /// <summary>
        /// HTML recap of the assessment, or null when none was produced.
        /// </summary>
        public string StatsRecapHtml { get; init; }

        /// <summary>
        /// The markdown text of the report, also when no file could be written.
        /// </summary>
        public string Markdown { get; init; }
        public bool PdfAttempted { get; init; }
        public bool PdfSucceeded { get; init; }
        public bool ConciseMode { get; init; }
    }
}
