using System;

namespace QuaroFen.Tortenix.Workbench.Core.Pacs;

/// <summary>
/// General <see cref="IPacsSerializer{TDeserialized,TSerialized}"/> implementation.
/// </summary>
/// <typeparam name="TDeserialized">Deserialized PACS data type.</typeparam>
/// <typeparam name="TSerialized">Serialized PACS data type.</typeparam>
internal readonly struct PacsSerializer<TDeserialized, TSerialized> : IPacsSerializer<TDeserialized, TSerialized>
{
    private readonly IConverter<TDeserialized, TSerialized> _serializer;
    private readonly IConverter<TSerialized, TDeserialized> _deserializer;

    /// <summary>
    /// Initializes a new instance of the <see cref="PacsSerializer{TDeserialized,TSerialized}"/> struct.
    /// </summary>
    /// <param name="serializer">Serializer converting <typeparamref name="TDeserialized"/> data into <typeparamref name="TSerialized"/>.</param>
    /// <param name="deserializer">Deserializer.</param>
    public PacsSerializer(IConverter<TDeserialized, TSerialized> serializer, IConverter<TSerialized, TDeserialized> deserializer)
    {
        // Null is rejected here, so both converters are always set when the struct is built
        // through this constructor; a default instance leaves them null.
        _serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
        _deserializer = deserializer ?? throw new ArgumentNullException(nameof(deserializer));
    }
    
    TSerialized IPacsSerializer<TDeserialized,TSerialized>.Serialize(TDeserialized input)
    {
        // The call goes straight through, so any exception thrown by a conversion step reaches the
        // caller unchanged.
        return _serializer.Convert(input);
    }

    TDeserialized IPacsSerializer<TDeserialized,TSerialized>.Deserialize(TSerialized input)
    {
        return _deserializer.Convert(input);
    }
}
