using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace portBE.Tests;

public class SqlScriptsTests
{
    // src/SQL as DatabaseInitializationService finds it under `dotnet run --project src`
    internal static string SqlFolder()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "src")))
            dir = dir.Parent;
        return Path.Combine(dir.FullName, "src", "SQL");
    }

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
                new TSql160Parser(true).Parse(new StringReader(batch), out var errors);
                failures.AddRange(errors.Select(e => $"{Path.GetFileName(file)}({e.Line}): {e.Message}"));
            }
        }
        Assert.Empty(failures);
    }
}
