/*
 * Builds a standalone HTML error report for one or more import audit IDs and returns it as a
 * string without writing anything to disk. It queries ImportErrors over the caller's connection
 * with one named parameter per ID. The rows are buffered in memory, with nullable text columns
 * turned into trimmed strings. It then emits a full page with embedded CSS: a subtitle with the
 * error count, then either a table or an empty-state message.
 */
using System.Data.Common;
using System.Net;
using System.Text;

namespace DorleVik.Engine;

public static class ImportErrorReportGenerator
{
    public static async Task<string> GenerateHtmlAsync(DbConnection conn, List<int> auditIds, string database)
    {
        // Names run @id0, @id1 and so on. For IDs [5, 9] the clause becomes IN (@id0, @id1), and
        // the loop below binds the values, so IDs never enter the SQL text.
        var paramNames = auditIds.Select((_, i) => $"@id{i}").ToList();
        await using var cmd = conn.CreateCommand();
        // Rows come back grouped by audit, then record, then error number, and the table keeps
        // that order.
        cmd.CommandText = $@"SELECT ImpAuditID, RecNum, ErrNum, Status, Description, GeoCode, LocCode, TaxCatCode, CompanyCode
                             FROM ImportErrors
                             WHERE ImpAuditID IN ({string.Join(", ", paramNames)})
                             ORDER BY ImpAuditID, RecNum, ErrNum";
        for (int i = 0; i < auditIds.Count; i++)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = paramNames[i];
            p.Value = auditIds[i];
            cmd.Parameters.Add(p);
        }

        // Buffering first gives the row count that the subtitle needs before any row markup is
        // written.
        var rows = new List<(int AuditId, int RecNum, int ErrNum, string Status, string Desc, string Geo, string Loc, string TaxCat, string Company)>();
        await using (var r = await cmd.ExecuteReaderAsync())
        {
            // Columns 0–2 are read as non-null integers. Text columns map NULL to "" and trim the
            // padding that fixed-width char columns carry.
            while (await r.ReadAsync())
                rows.Add((
                    r.GetInt32(0), r.GetInt32(1), r.GetInt32(2),
                    r.IsDBNull(3) ? "" : r.GetString(3).Trim(),
                    r.IsDBNull(4) ? "" : r.GetString(4).Trim(),
                    r.IsDBNull(5) ? "" : r.GetString(5).Trim(),
                    r.IsDBNull(6) ? "" : r.GetString(6).Trim(),
                    r.IsDBNull(7) ? "" : r.GetString(7).Trim(),
                    r.IsDBNull(8) ? "" : r.GetString(8).Trim()));
        }

        var idStr = string.Join(", ", auditIds);
        // A single ID gives "Audit ID 5"; several give a comma list, e.g. "Audit IDs 5, 9".
        var title = auditIds.Count == 1 ? $"Audit ID {auditIds[0]}" : $"Audit IDs {idStr}";

        var html = new StringBuilder();
        // In this interpolated verbatim string, CSS braces are doubled to emit literal braces. The
        // count uses N0 grouping, e.g. 1234 as "1,234" under an English culture, and "errors" is
        // plural for every count except 1, including 0.
        html.Append($@"<!DOCTYPE html>
<html lang=""en"">
<head>
<meta charset=""utf-8"" />
<meta name=""viewport"" content=""width=device-width, initial-scale=1.0"" />
<title>Import Errors — {WebUtility.HtmlEncode(title)}</title>
<style>
    * {{ margin: 0; padding: 0; box-sizing: border-box; }}
    body {{ font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif; background: #f5f7fa; color: #1a1a1a; }}
    .topnav {{ background: #003366; color: white; padding: 0.75rem 2rem; font-weight: 700; font-size: 1.1rem; }}
    .topnav span {{ font-weight: 400; opacity: 0.7; margin-left: 1rem; font-size: 0.9rem; }}
    .container {{ max-width: 1100px; margin: 2rem auto; padding: 0 1.5rem; }}
    .card {{ background: #fff; border: 1px solid #dde1e6; border-radius: 8px; padding: 1.5rem; margin-bottom: 1.5rem; }}
    h1 {{ color: #003366; font-size: 1.4rem; margin-bottom: 0.25rem; }}
    .subtitle {{ color: #666; font-size: 0.9rem; margin-bottom: 1rem; }}
    .count {{ color: #d97706; font-weight: 600; }}
    table {{ width: 100%; border-collapse: collapse; font-size: 0.88rem; margin-top: 1rem; }}
    th {{ background: #003366; color: white; padding: 0.6rem 0.75rem; text-align: left; font-weight: 600; white-space: nowrap; }}
    td {{ padding: 0.5rem 0.75rem; border-bottom: 1px solid #dde1e6; }}
    tr:nth-child(even) {{ background: #f9fafb; }}
    tr:hover {{ background: #eef2f7; }}
    .empty {{ color: #666; font-style: italic; padding: 2rem; text-align: center; }}
</style>
</head>
<body>
<div class=""topnav"">DorleVik<span>Import Error Report</span></div>
<div class=""container"">
<div class=""card"">
    <h1>Import Error Report</h1>
    <div class=""subtitle"">{WebUtility.HtmlEncode(title)} &bull; {database} &bull; {rows.Count:N0} error{(rows.Count != 1 ? "s" : "")}</div>");

        // With no rows, a message replaces the table so no empty header row is shown.
        if (rows.Count == 0)
        {
            html.Append(@"    <div class=""empty"">No errors found for this audit ID.</div>");
        }
        else
        {
            html.Append(@"    <table>
    <thead><tr>
        <th>Audit ID</th><th>Rec #</th><th>Err #</th><th>Status</th><th>Description</th><th>Geo Code</th><th>Loc Code</th><th>Tax Cat</th><th>Company</th>
    </tr></thead>
    <tbody>");

            // Each text cell is HTML-encoded so characters like < or & in descriptions cannot
            // break the markup. Integer cells are inserted directly.
            foreach (var row in rows)
            {
                html.Append($@"
    <tr>
        <td>{row.AuditId}</td><td>{row.RecNum}</td><td>{row.ErrNum}</td>
        <td>{WebUtility.HtmlEncode(row.Status)}</td>
        <td>{WebUtility.HtmlEncode(row.Desc)}</td>
        <td>{WebUtility.HtmlEncode(row.Geo)}</td>
        <td>{WebUtility.HtmlEncode(row.Loc)}</td>
        <td>{WebUtility.HtmlEncode(row.TaxCat)}</td>
        <td>{WebUtility.HtmlEncode(row.Company)}</td>
    </tr>");
            }
            html.Append(@"
    </tbody></table>");
        }

        // Closes the card and container divs opened in the header block, then the document.
        html.Append(@"
</div>
</div>
</body>
</html>");

        return html.ToString();
    }
}
