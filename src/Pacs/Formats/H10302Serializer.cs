using static QuaroFen.Tortenix.Workbench.Core.Pacs.ConverterBuilderExtensions;
using System;
using System.Collections;

namespace QuaroFen.Tortenix.Workbench.Core.Pacs.Formats;

/// <summary>
/// Serializer for H10302.
/// </summary>
public class H10302Serializer : IPacsSerializer<ulong, byte[]>
{
    private const int PacsStreamLength = 37;

    private const int CardNumberLength = 35;

    private static readonly IConverter<ulong, byte[]> _serializer;
    private static readonly IConverter<byte[], ulong> _deserializer;

    /// <summary>
    /// Serializes the PACS data.
    /// </summary>
    /// <param name="input">Input data to be serialized.</param>
    /// <returns>Serialized PACS data.</returns>
    public byte[] Serialize(ulong input)
    {
        return _serializer.Convert(input);
    }

    /// <summary>
    /// Deserializes the PACS data.
    /// </summary>
    /// <param name="input">Input data to be deserialized.</param>
    /// <returns>Deserialized PACS data.</returns>
    public ulong Deserialize(byte[] input)
    {
        return _deserializer.Convert(input);
    }
    
    static H10302Serializer()
    {
        // Serializer
        _serializer = default(ConverterBuilder<ulong, BitArray>)
            .AddConversion(input => {
                // 0x7FFFFFFFF is the largest value that fits in 35 bits.
                VerifyMaximumInputValue(input, 0x7FFFFFFFF);

                var conversionResult = new BitArray(0);
                conversionResult.AddPacsData(input, CardNumberLength);
                return conversionResult;
                }
            )
            .AddParityBit(new() {
                BitParityPosition = BitParityPosition.Begin,
                ProtectedDataRanges = new [] {
                    Range.EndAt(18)
                },
                Parity = Parity.Even
            })
            .AddParityBit(new() {
                BitParityPosition = BitParityPosition.End,
                ProtectedDataRanges = new [] { new Range(18,36) },
                Parity = Parity.Odd
            })
            .AddFormatLengthVerification(PacsStreamLength)
            .AddPaddingGenerationStep()
            .AddToByteArrayConversionStep()
            .Build();

        // Deserializer
        _deserializer = default(ConverterBuilder<byte[], BitArray>)
            .AddToBitArrayConversionStep()
            .AddPaddingRemovalStep()
            .AddFormatLengthVerification(PacsStreamLength)
            .AddParityBitVerification(new() {
                BitParityPosition = BitParityPosition.Begin,
                ProtectedDataRanges = new [] { new Range(1,19) },
                Parity = Parity.Even
            })
            .AddParityBitVerification(new() {
                BitParityPosition = BitParityPosition.End,
                ProtectedDataRanges = new [] { new Range(18, 36) },
                Parity = Parity.Odd
            })
            .AddConversion(input => input.GetPacsData<ulong>(1, CardNumberLength))
            .Build();
    }
}
