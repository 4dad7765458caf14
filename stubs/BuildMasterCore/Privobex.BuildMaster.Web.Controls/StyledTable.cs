// Plain stand-in of the host's web controls (Privobex.BuildMaster.Web.Controls): tables of a form, cells given as
// controls or texts.
using System.Web.UI.WebControls;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.Controls
{
    public partial class StyledTable : Table
    {
        public StyledTable(params TableRow[] rows) => this.Rows.AddRange(rows);
    }

    public partial class StyledTableHeaderRow : TableHeaderRow
    {
        public StyledTableHeaderRow(params TableCell[] cells) => this.Cells.AddRange(cells);
    }

    public partial class StyledTableHeaderCell : TableHeaderCell
    {
        public StyledTableHeaderCell(params object[] contents) => SimplePageControl.AddContents(this, contents);
    }

    /// <summary>A row of cells: a cell as given, anything else in a cell of its own.</summary>
    public partial class StyledTableRow : TableRow
    {
        public StyledTableRow(params object[] cells) => this.Cells.AddRange(cells.Select(c => c as TableCell ?? new StyledTableCell(c)).ToArray());
    }

    public partial class StyledTableCell : TableCell
    {
        public StyledTableCell(params object[] contents) => SimplePageControl.AddContents(this, contents);
    }
}
