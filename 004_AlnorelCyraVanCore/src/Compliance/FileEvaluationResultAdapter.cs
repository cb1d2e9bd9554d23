/*
 * Writes an EvaluationSummary as one JSON file, named after its Id, inside a folder for each
 * organization. The write is skipped when no policy has results. Save reports failures through
 * persistenceErrors instead of throwing, and loading a summary back is refused.
 */
namespace Alnorel.CyraVan.Core.Compliance
{
    public class FileEvaluationResultAdapter : EvaluationResultDataAdapter
    {
        private string DestinationPath { get; set; }
        public FileEvaluationResultAdapter(EvaluationSummary summary, string organizationName, string jsonSavePath) : base(summary)
        {
            if (organizationName != null && jsonSavePath != null)
            {
                // A backslash is added unless the path already ends with one, then the
                // organization name and a slash are appended: C:\out with Org gives C:\out\Org/.
                // Only null arguments reach the else branch.
                DestinationPath = Path.Combine(jsonSavePath.AsEnumerable().Last().Equals('\\') ? jsonSavePath : jsonSavePath + "\\",
                                                    organizationName + "/");
            }
            else
            {
                throw new Exception("The name of the organization or the jsonSavePath cannot be empty or null");
            }
        }

        public override void Save(out List<Exception> persistenceErrors)
        {
            persistenceErrors = new List<Exception>();
            try
            {
                // A policy entry whose Results is null makes this check throw, and the catch below
                // records that like any other error.
                if (Summary.EvaluationResults.Where(ev => ev.Results.Count > 0).Any())
                {
                    if (!Directory.Exists(DestinationPath))
                    {
                        // The folder is created on the first save so that WriteAllText does not
                        // fail on a missing directory.
                        Directory.CreateDirectory(DestinationPath);
                    }

                    //Serializazion of Evaluation Summary object
                    var data = Summary.Serialize();

                    //Writing string on file
                    File.WriteAllText(Path.Combine(DestinationPath, Summary.Id.ToString() + ".json"), data);
                    Console.WriteLine($"FileEvaluation: File name - {Summary.Id} created");
                }
                else
                { Console.WriteLine("FileEvaluation: No result found in the evaluation summary. File not created"); }

            }
            catch (Exception ex)
            {
                Console.WriteLine("FileEvaluation: Exception throw. Message: " + ex.Message);
                persistenceErrors.Add(ex);
            }
        }

        public override EvaluationSummary LoadById(Guid summaryId)
        {
            throw new NotSupportedException("Loading an evaluation summary from a file is not supported.");
        }
    }
}
