/*
 * Checks the SQL scripts statically: every GO-separated batch must contain no braces and must
 * parse as T-SQL, and every stored procedure name found in the C# sources must be created by a
 * script.
 */
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace portBE.Tests;

public class SqlScriptsTests
{
    // src/SQL as DatabaseInitializationService finds it under `dotnet run --project src`
    internal static string SqlFolder()
    {
        // Walks up from the test binary's folder until it reaches a directory that contains src.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "src")))
            dir = dir.Parent;
        return Path.Combine(dir.FullName, "src", "SQL");
    }

    /// <summary>
    /// An absent folder yields no scripts; files are sorted by path so failures are listed in a
    /// stable order.
    /// </summary>
    internal static IEnumerable<string> Scripts() =>
        Directory.Exists(SqlFolder())
            ? Directory.GetFiles(SqlFolder(), "*.sql", SearchOption.AllDirectories).OrderBy(f => f)
            : Enumerable.Empty<string>();

    [Fact]
    public void EveryBatchOfEveryScriptParses()
    {
        var failures = new List<string>();
        foreach (var file in Scripts())
        {
            var text = File.ReadAllText(file);
            if (text.Contains('{') || text.Contains('}'))
                failures.Add($"{Path.GetFileName(file)}: braces break ExecuteSqlRawAsync's formatting");

            // Split as DatabaseInitializationService does
            foreach (var batch in Regex.Split(text, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(batch))
                    continue;
                // The parser runs with quoted identifiers on, and each error line is counted
                // within its batch, not within the whole file.
                new TSql160Parser(true).Parse(new StringReader(batch), out var errors);
                failures.AddRange(errors.Select(e => $"{Path.GetFileName(file)}({e.Line}): {e.Message}"));
            }
        }
        Assert.Empty(failures);
    }

    [Fact]
    public void EveryProcedureTheCodeCallsIsCreatedByAScript()
    {
        var src = Path.GetDirectoryName(SqlFolder());
        // The patterns catch EXEC or EXECUTE statements, a name passed straight to SqlCommand, and
        // an assignment to spName or SpName; group 1 is the name without the dbo schema or
        // brackets.
        var calls = new[] { @"EXEC(?:UTE)?\s+(?:\[?dbo\]?\.)?\[?(\w+)", @"SqlCommand\(\s*""(\w+)""", @"[Ss]pName\s*=\s*""(\w+)""" };
        var called = Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories)
            .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .SelectMany(f => calls.SelectMany(p => Regex.Matches(File.ReadAllText(f), p).Select(m => m.Groups[1].Value)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only the .sql files directly in src/SQL/SQL are searched, and only CREATE OR ALTER
        // PROCEDURE counts as creating a procedure.
        var created = Directory.GetFiles(Path.Combine(SqlFolder(), "SQL"), "*.sql")
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"CREATE\s+OR\s+ALTER\s+PROCEDURE\s+(?:\[?dbo\]?\.)?\[?(\w+)", RegexOptions.IgnoreCase).Select(m => m.Groups[1].Value))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The floor keeps the next assertion from passing when the patterns or paths match
        // nothing.
        Assert.True(called.Count > 100);
        Assert.Empty(called.Where(n => !created.Contains(n)).OrderBy(n => n));
    }
}
