/// <summary>
/// Immutable record with value equality holding one column's schema, table, name, type names and
/// optional size limits.
/// </summary>
internal sealed record ActualColumnDefinition(
    string TableSchema,
    string TableName,
    string ColumnName,
    string DataType,
    string UdtName,
    int? CharacterMaximumLength,
    int? NumericPrecision,
    int? NumericScale);
