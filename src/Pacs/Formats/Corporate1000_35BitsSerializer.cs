using static QuaroFen.Tortenix.Workbench.Core.Pacs.ConverterBuilderExtensions;
using System;
using System.Collections;

namespace QuaroFen.Tortenix.Workbench.Core.Pacs.Formats;

/// <summary>
/// Serializer for Corporate 1000 35 bits.
/// </summary>
public class Corporate1000_35BitsSerializer : IPacsSerializer<(ushort FacilityCode, uint CardNumber), byte[]>
{
    private const int PacsStreamLength = 35;

    private const int FacilityCodeLength = 12;

    private const int CardNumberLength = 20;

    private static readonly IConverter<(ushort FacilityCode, uint CardNumber), byte[]> _serializer;
    private static readonly IConverter<byte[], (ushort FacilityCode, uint CardNumber)> _deserializer;

    /// <summary>
    /// Deserializes the PACS data.
    /// </summary>
    /// <param name="input">Input data to be deserialized.</param>
    /// <returns>Deserialized PACS data.</returns>
    public (ushort FacilityCode, uint CardNumber) Deserialize(byte[] input)
    {
        return _deserializer.Convert(input);
    }

    /// <summary>
    /// Serializes the PACS data.
    /// </summary>
    /// <param name="input">Input data to be serialized.</param>
    /// <returns>Serialized PACS data.</returns>
    public byte[] Serialize((ushort FacilityCode, uint CardNumber) input)
    {
        return _serializer.Convert(input);
    }    
    
    static Corporate1000_35BitsSerializer()
    {
        // Serializer
        _serializer = default(ConverterBuilder<(ushort FacilityCode, uint CardNumber), BitArray>)
            .AddConversion(input =>
        {
            // 0xFFF and 0xFFFFF are the largest values that fit in the 12-bit and 20-bit fields.
            VerifyMaximumInputValue(input.FacilityCode, 0xFFF);
            VerifyMaximumInputValue(input.CardNumber, 0xFFFFF);

            var conversionResult = new BitArray(0);
            // Facility code comes first, then card number, which gives 32 data bits.
            conversionResult.AddPacsData(input.FacilityCode, FacilityCodeLength);
            conversionResult.AddPacsData(input.CardNumber, CardNumberLength);
            return conversionResult;
        }).AddParityBit(new() {
            BitParityPosition = BitParityPosition.Begin,
            ProtectedDataRanges = new []
        {
                Range.EndAt(2),
                new Range(3,5),
                new Range(6,8),
                new Range(9,11),
                new Range(12,14),
                new Range(15,17),
                new Range(18,20),
                new Range(21,23),
                new Range(24,26),
                new Range(27,29),
                new Range(30,32)
            },
            Parity = Parity.Even
        }).AddParityBit(new() {
                BitParityPosition = BitParityPosition.End,
                ProtectedDataRanges = new []
            {
                Range.EndAt(2),
                new Range(3,5),
                new Range(6,8),
                new Range(9,11),
                new Range(12,14),
                new Range(15,17),
                new Range(18,20),
                new Range(21,23),
                new Range(24,26),
                new Range(27,29),
                new Range(30,32)
            },
                Parity = Parity.Odd
        }).AddParityBit(new() {
            BitParityPosition = BitParityPosition.Begin,
            ProtectedDataRanges = new []{
                new Range(0,34)
            },
            Parity = Parity.Odd })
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
                ProtectedDataRanges = new []{
                    new Range(1,PacsStreamLength)
                },
                Parity = Parity.Odd
            })
            .AddConversion(input =>
            {
                // After three parity bits are added, two at the start and one at the end, data
                // starts at index 2; facility code is at 2 to 13 and card number at 14 to 33.
                var facilityCode = input.GetPacsData<ushort>(2, FacilityCodeLength);
                var cardNumber = input.GetPacsData<uint>(14, CardNumberLength);
                return (facilityCode, cardNumber);
            }).Build();
    }
}
