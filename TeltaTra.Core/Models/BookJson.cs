/*
 * Converts a Book to and from indented camelCase JSON, writing enums as camelCase strings and
 * leaving out null properties; Clone round-trips through that text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeltaTra.Core.Models;

public static class BookJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase),
        },
    };

    public static string Serialize(Book book) => JsonSerializer.Serialize(book, Options);

    public static Book Deserialize(string json) =>
        JsonSerializer.Deserialize<Book>(json, Options) ?? throw new InvalidDataException("book.json is empty");

    /// <summary>
    /// The copy loses JsonIgnore state, such as each MediaSource's ResolvedPath, which comes back
    /// null.
    /// </summary>
    public static Book Clone(Book book) => Deserialize(Serialize(book));
}
