using static QuaroFen.Tortenix.Workbench.Core.Pacs.ConverterBuilderExtensions;
using System;
using System.Collections;

namespace QuaroFen.Tortenix.Workbench.Core.Pacs.Formats;

/// <summary>
/// Serializer for H10301.
/// </summary>
public class H10301Serializer : IPacsSerializer<(byte FacilityCode, ushort CardNumber), byte[]>
{
    private const int PacsStreamLength = 26;

    private const int FacilityCodeLength = 8;

    private const int CardNumberLength = 16;

    private static readonly IConverter<(byte FacilityCode, ushort CardNumber), byte[]> _serializer;
    private static readonly IConverter<byte[], (byte FacilityCode, ushort CardNumber)> _deserializer;

    /// <summary>
    /// Deserializes the PACS data.
    /// </summary>
    /// <param name="input">Input data to be deserialized.</param>
    /// <returns>Deserialized PACS data.</returns>
    public (byte FacilityCode, ushort CardNumber) Deserialize(byte[] input)
    {
        return _deserializer.Convert(input);
    }

    /// <summary>
    /// Serializes the PACS data.
    /// </summary>
    /// <param name="input">Input data to be serialized.</param>
    /// <returns>Serialized PACS data.</returns>
    public byte[] Serialize((byte FacilityCode, ushort CardNumber) input)
    {
        return _serializer.Convert(input);
    }
    
    static H10301Serializer()
    {
        // Serializer
        _serializer = default(ConverterBuilder<(byte FacilityCode, ushort CardNumber), BitArray>)
            .AddConversion(input =>
        {
            // Limits match the 8-bit and 16-bit field widths; byte and ushort values cannot exceed
            // them.
            VerifyMaximumInputValue(input.FacilityCode, 0xFF);
            VerifyMaximumInputValue(input.CardNumber, 0xFFFF);

            var conversionResult = new BitArray(0);
            conversionResult.AddPacsData(input.FacilityCode, FacilityCodeLength);
            conversionResult.AddPacsData(input.CardNumber, CardNumberLength);
            return conversionResult;
        })       
        .AddParityBit(new() {
            BitParityPosition = BitParityPosition.Begin, 
            ProtectedDataRanges = new [] { Range.EndAt(12) },
            Parity = Parity.Even
        })
        .AddParityBit(new() { 
            BitParityPosition = BitParityPosition.End, 
            ProtectedDataRanges = new [] { new Range(13, 25) },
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
                ProtectedDataRanges = new[] { new Range(1, 13) },
                Parity = Parity.Even
            })
            .AddParityBitVerification(new() {
                BitParityPosition = BitParityPosition.End, 
                ProtectedDataRanges = new[] { new Range(13, 25) },
                Parity = Parity.Odd
            })
            .AddConversion(input =>
            {
                // The leading parity bit puts the facility code at 1 to 8 and the card number at 9
                // to 24.
                var facilityCode =  input.GetPacsData<byte>(1, FacilityCodeLength);
                ushort cardNumber =  input.GetPacsData<ushort>(9, CardNumberLength);
                return (facilityCode, cardNumber);
            }).Build();
    }
}
