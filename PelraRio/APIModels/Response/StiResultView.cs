/*
 * Holds a success flag, a notice, column names, string rows and a list of types for a tabular
 * result.
 */
namespace PelraRio.APIModels.Response
{
    public class StiResultView
    {
        public bool Success { get; set; }
        public string Notice { get; set; }
        public string[] Columns { get; set; }
        public string[][] Rows { get; set; }
        public string[] Types { get; set; }
    }
}
