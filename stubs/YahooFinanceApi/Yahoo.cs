// Stand-in for the YahooFinanceApi NuGet package, which no registry here serves and whose
// quote service cannot be reached. It answers from a local CSV file named by the environment
// variable YAHOO_QUOTES_FILE (header: Symbol,RegularMarketPrice,LongName). Only the members
// that portBE calls exist. A symbol missing from the file is missing from the result; a blank
// price is NaN.
using System.Globalization;

namespace YahooFinanceApi
{
    public enum Field
    {
        RegularMarketPrice,
        LongName
    }

    public class Quote
    {
        public double RegularMarketPrice { get; set; }
        public string LongName { get; set; }
    }

    public class Yahoo
    {
        private readonly string[] _symbols;
        private Field[] _fields = Array.Empty<Field>();

        private Yahoo(string[] symbols)
        {
            _symbols = symbols;
        }

        public static Yahoo Symbols(params string[] symbols) => new Yahoo(symbols);

        public Yahoo Fields(params Field[] fields)
        {
            _fields = fields;
            return this;
        }

        public async Task<IReadOnlyDictionary<string, Quote>> QueryAsync(CancellationToken token = default)
        {
            var result = new Dictionary<string, Quote>();
            var path = Environment.GetEnvironmentVariable("YAHOO_QUOTES_FILE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return result;

            var lines = await File.ReadAllLinesAsync(path, token);
            foreach (var line in lines.Skip(1))
            {
                var cells = line.Split(',', 3);
                var symbol = cells[0].Trim();
                if (symbol.Length == 0 || !_symbols.Contains(symbol))
                    continue;

                var quote = new Quote { RegularMarketPrice = double.NaN };
                if (_fields.Contains(Field.RegularMarketPrice) && cells.Length > 1
                    && double.TryParse(cells[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var price))
                    quote.RegularMarketPrice = price;
                if (_fields.Contains(Field.LongName) && cells.Length > 2)
                    quote.LongName = cells[2].Trim();
                result[symbol] = quote;
            }
            return result;
        }
    }
}
