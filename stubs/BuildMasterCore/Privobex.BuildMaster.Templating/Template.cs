// Plain stand-in of the host's mail templates (Privobex.BuildMaster.Templating): a template is text in which
// %Table.Column% stands for that column of the first row of the table of that name (in the first data set that has it)
// and %% for a percent sign; values go in as they are (not encoded).
using System.Data;
using System.IO;
using System.Text.RegularExpressions;

namespace Privobex.BuildMaster.Templating
{
    public sealed partial class DataContext
    {
        public DataContext(params DataSet[] dataSets) => this.DataSets = new DataSetList(dataSets);
        public DataSetList DataSets { get; }

        public sealed partial class DataSetList : List<DataSet>
        {
            public DataSetList(IEnumerable<DataSet> dataSets) : base(dataSets) { }
            public DataSet this[string name] => this.FirstOrDefault(d => d.DataSetName == name);
        }
    }

    public sealed partial class Template
    {
        private static readonly Regex Field = new(@"%%|%(?<t>\w+)\.(?<c>\w+)%");
        private readonly string text;
        public Template(string text) => this.text = text;

        /// <summary>Writes the text with its fields filled; a field that names no table or column fails.</summary>
        public void Process(DataContext data, TextWriter writer) => writer.Write(Field.Replace(this.text, m =>
        {
            if (m.Value == "%%")
                return "%";
            var table = data.DataSets.Select(d => d.Tables[m.Groups["t"].Value]).FirstOrDefault(t => t != null)
                ?? throw new InvalidOperationException("The template names no table " + m.Groups["t"].Value);
            return table.Rows.Count == 0 ? string.Empty : Convert.ToString(table.Rows[0][m.Groups["c"].Value]);
        }));
    }
}
