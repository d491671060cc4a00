/*
 * Plain text key/value row; the Key property is declared nullable.
 */
namespace RalteTor.Edge.Data;

public class EdgeMeta
{
    public string? Key { get; set; }
    public string Value { get; set; } = "";
}
