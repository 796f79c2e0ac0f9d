/// <summary>
/// One inventory.Material row as read back for the LegacyInvestmentTypeId to Material Id lookup.
/// </summary>
internal sealed class ForeignKeyInfo
{
    public int Id { get; set; }
    public int LegacyInvestmentTypeId { get; set; }
}
