namespace QuaroFen.Tortenix.Workbench.Core.Pacs;

/// <summary>
/// Turns PACS data into its transmitted form and back.
/// </summary>
/// <typeparam name="TDeserialized">Deserialized PACS data type.</typeparam>
/// <typeparam name="TSerialized">Serialized PACS data type.</typeparam>
public interface IPacsSerializer<TDeserialized, TSerialized>
{
    TSerialized Serialize(TDeserialized input);

    TDeserialized Deserialize(TSerialized input);
}
