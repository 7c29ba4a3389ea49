using System.Data;
using System.Globalization;
using System.Text;
using Dapper;

namespace SentinelLogBook.Data;

/// <summary>
/// Dapper's side of the SQLite schema the EF model makes: a Guid is a 16-byte BLOB (EF's
/// GuidToBytesConverter), a DateTimeOffset is ISO text. Register teaches Dapper both; the Read*
/// helpers turn the cells of a dynamic row into values.
/// </summary>
public static class SqliteTypeHandlers
{
    /// <summary>EF Core's SQLite text form of a DateTimeOffset.</summary>
    private const string DtoFormat = "yyyy-MM-dd HH:mm:ss.FFFFFFFzzz";
    private static int _registered;

    /// <summary>Adds the handlers once; later calls do nothing.</summary>
    public static void Register()
    {
        if (Interlocked.Exchange(ref _registered, 1) == 1) return;
        SqlMapper.AddTypeHandler(new GuidHandler());
        SqlMapper.AddTypeHandler(new DateTimeOffsetHandler());
    }

    /// <summary>A column of a dynamic Dapper row by name (exact, else ignoring case); null when absent.</summary>
    public static object? Cell(object row, string name)
    {
        if (row is not IDictionary<string, object?> cells) return null;
        if (cells.TryGetValue(name, out var v)) return v;
        foreach (var (key, value) in cells)
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) return value;
        return null;
    }

    public static string ReadText(object? value) => value switch
    {
        null or DBNull => "",
        string s => s,
        byte[] b => Encoding.UTF8.GetString(b),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    public static Guid ReadGuid(object? value) => value switch
    {
        Guid g => g,
        byte[] { Length: 16 } b => new Guid(b),
        string s when Guid.TryParse(s, out var g) => g,
        _ => Guid.Empty,
    };

    public static DateTimeOffset ReadDto(object? value) => value switch
    {
        DateTimeOffset d => d,
        DateTime dt => new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc)),
        string s => DateTimeOffset.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal),
        long ticks => new DateTimeOffset(ticks, TimeSpan.Zero),
        _ => default,
    };

    public static int? ReadInt(object? value) => ReadLong(value) is { } l ? (int)l : null;

    public static long? ReadLong(object? value) => value switch
    {
        null or DBNull => null,
        long l => l,
        int i => i,
        double d => (long)d,
        string s when long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) => l,
        IConvertible c when value is not string => c.ToInt64(CultureInfo.InvariantCulture),
        _ => null,
    };

    public static double? ReadDouble(object? value) => value switch
    {
        null or DBNull => null,
        double d => d,
        string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
        IConvertible c when value is not string => c.ToDouble(CultureInfo.InvariantCulture),
        _ => null,
    };

    private sealed class GuidHandler : SqlMapper.TypeHandler<Guid>
    {
        public override void SetValue(IDbDataParameter parameter, Guid value)
        {
            parameter.DbType = DbType.Binary;
            parameter.Value = value.ToByteArray();
        }

        public override Guid Parse(object value) => ReadGuid(value);
    }

    private sealed class DateTimeOffsetHandler : SqlMapper.TypeHandler<DateTimeOffset>
    {
        public override void SetValue(IDbDataParameter parameter, DateTimeOffset value)
        {
            parameter.DbType = DbType.String;
            parameter.Value = value.ToString(DtoFormat, CultureInfo.InvariantCulture);
        }

        public override DateTimeOffset Parse(object value) => ReadDto(value);
    }
}
