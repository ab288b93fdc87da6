using static QuaroFen.Tortenix.Workbench.Core.Pacs.ConverterBuilderExtensions;
using System;
using System.Collections;

namespace QuaroFen.Tortenix.Workbench.Core.Pacs.Formats;

/// <summary>
/// Serializer for Corporate 1000 48 bits.
/// </summary>
public class Corporate1000_48BitsSerializer : IPacsSerializer<(uint FacilityCode, uint CardNumber), byte[]>
{
    private const int PacsStreamLength = 48;

    private const int FacilityCodeLength = 22;

    private const int CardNumberLength = 23;

    private static readonly IConverter<(uint FacilityCode, uint CardNumber), byte[]> _serializer;
    private static readonly IConverter<byte[], (uint FacilityCode, uint CardNumber)> _deserializer;

    /// <summary>
    /// Deserializes the PACS data.
    /// </summary>
    /// <param name="input">Input data to be deserialized.</param>
    /// <returns>Deserialized PACS data.</returns>
    public (uint FacilityCode, uint CardNumber) Deserialize(byte[] input)
    {
        return _deserializer.Convert(input);
    }

    /// <summary>
    /// Serializes the PACS data.
    /// </summary>
    /// <param name="input">Input data to be serialized.</param>
    /// <returns>Serialized PACS data.</returns>
    public byte[] Serialize((uint FacilityCode, uint CardNumber) input)
    {
        return _serializer.Convert(input);
    }
    
    static Corporate1000_48BitsSerializer()
    {
        // Serializer
        _serializer = default(ConverterBuilder<(uint FacilityCode, uint CardNumber), BitArray>)
            .AddConversion(input =>
        {
            // 0x3FFFFF and 0x7FFFFF are the largest values that fit in the 22-bit and 23-bit
            // fields.
            VerifyMaximumInputValue(input.FacilityCode, 0x3FFFFF);
            VerifyMaximumInputValue(input.CardNumber, 0x7FFFFF);

            var conversionResult = new BitArray(0);
            // Facility code comes first, then card number, which gives 45 data bits.
            conversionResult.AddPacsData(input.FacilityCode, FacilityCodeLength);
            conversionResult.AddPacsData(input.CardNumber, CardNumberLength);
            return conversionResult;
        })       
        .AddParityBit(new() { BitParityPosition = BitParityPosition.Begin, ProtectedDataRanges = new [] {
                new Range(1, 3),
                new Range(4, 6),
                new Range(7, 9),
                new Range(10, 12),
                new Range(13, 15),
                new Range(16, 18),
                new Range(19, 21),
                new Range(22, 24),
                new Range(25, 27),
                new Range(28, 30),
                new Range(31, 33),
                new Range(34, 36),
                new Range(37, 39),
                new Range(40, 42),
                new Range(43, 45)
            }, Parity = Parity.Even
        }).AddParityBit(new() { BitParityPosition = BitParityPosition.End, ProtectedDataRanges = new [] {
                new Range(1, 3),
                new Range(4, 6),
                new Range(7, 9),
                new Range(10, 12),
                new Range(13, 15),
                new Range(16, 18),
                new Range(19, 21),
                new Range(22, 24),
                new Range(25, 27),
                new Range(28, 30),
                new Range(31, 33),
                new Range(34, 36),
                new Range(37, 39),
                new Range(40, 42),
                new Range(43, 45)
            }, Parity = Parity.Odd
        }).AddParityBit(new() { 
            BitParityPosition = BitParityPosition.Begin, ProtectedDataRanges = new [] {
                new Range(0, 47)
            }, Parity = Parity.Odd })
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
                BitParityPosition = BitParityPosition.Begin, ProtectedDataRanges = new []{
                new Range(1, PacsStreamLength)
        }, Parity = Parity.Odd })
            .AddConversion(input =>
            {
                // Two leading parity bits put the facility code at 2 to 23 and the card number at
                // 24 to 46; the last bit is parity.
                var facilityCode = input.GetPacsData<uint>(2, FacilityCodeLength);
                var cardNumber = input.GetPacsData<uint>(24, CardNumberLength);
                return (facilityCode, cardNumber);
            }).Build();
    }
}
