using System;
using System.Collections;
using System.Linq;

namespace QuaroFen.Tortenix.Workbench.Core.Pacs;

/// <summary>
/// Extension methods are used to enrich the <see cref="IConverterBuilder{TInput, TOutput}"/> interface with pre-defined conversion steps.
/// </summary>
internal static class ConverterBuilderExtensions
{
    /// <summary>
    /// Converts <see cref="BitArray"/> generated protocol into a byte array.
    /// </summary>
    /// <typeparam name="T">Type of the output data</typeparam>
    /// <param name="builder">Conversion flow builder</param>
    /// <returns>Instance of <see cref="IConverterBuilder{TInput,TOutput}"/> with added byte array conversion step</returns>
    public static IConverterBuilder<T, byte[]> AddToByteArrayConversionStep<T>(this IConverterBuilder<T, BitArray> builder)
    {
        return builder.AddConversion(ConvertFromBitArrayToByteArray);
    }

    private static byte[] ConvertFromBitArrayToByteArray(BitArray input)
    {
        // One output byte per started group of 8 bits; 23 bits give 3 bytes, 24 give 3, 25 give 4.
        var conversionResults = new byte[input.Count / 8 + (input.Count % 8 > 0 ? 1 : 0)];
        for (var i = 0; i < input.Length; i++)
        {
            // Bit 0 of the array lands in the most significant bit of the first byte, so the
            // stream reads left to right in byte order.
            conversionResults[i / 8] |= (byte)(input[i] ? 1 << (7 - i % 8) : 0);
        }

        return conversionResults;
    }

    /// <summary>
    /// Converts byte array protocol into a <see cref="BitArray"/>.
    /// </summary>
    /// <param name="builder">Conversion flow builder.</param>
    /// <returns>Instance of <see cref="IConverterBuilder{TInput,TOutput}"/> with added <see cref="BitArray"/> conversion step.</returns>
    public static IConverterBuilder<byte[], BitArray> AddToBitArrayConversionStep(
        this ConverterBuilder<byte[], BitArray> builder)
    {
        return builder.AddConversion(ConvertFromByteArrayToBitArray);
    }

    /// <summary>
    /// Converts a byte array to a <see cref="BitArray"/>.
    /// </summary>
    /// <param name="input">Protocol in the form of a byte array.</param>
    /// <returns>Protocol in the form of a <see cref="BitArray"/>.</returns>
    public static BitArray ConvertFromByteArrayToBitArray(byte[] input)
    {
        // The result always holds whole bytes, so a stream still carrying padding keeps its
        // alignment bits until padding removal.
        var output = new BitArray(input.Length * 8);
        for (var i = 0; i < output.Length; i++)
        {
            // Same MSB-first order as the byte array conversion, so the two conversions
            // round-trip.
            output[i] = ((1 << 7 - i % 8) & input[i / 8]) != 0;
        }

        return output;
    }

    /// <summary>
    /// Prepends 8 supplementary bits to the BitArray data contained in a PACS tuple and appends zero bits at its end,
    /// so that the result is byte-aligned. The prepended 8 bits hold the number of appended alignment bits.
    /// e.g.
    /// Initial protocol:   10101010001001001001001          (23 bits)
    /// Transmitter stream: 00000001101010100010010010010010 (8 header bits, 1 alignment bit added)
    /// </summary>
    /// <typeparam name="T">Type of the output data</typeparam>
    /// <param name="builder">Conversion flow builder</param>
    /// <returns>Instance of <see cref="IConverterBuilder{TInput,TOutput}"/> with added padding generation step</returns>
    public static IConverterBuilder<T, BitArray> AddPaddingGenerationStep<T>(this IConverterBuilder<T, BitArray> builder)
    {
        return builder.AddConversion(AddPadding);
    }

    private static BitArray AddPadding(BitArray input)
    {
        // The outer modulo keeps an already aligned input at zero padding instead of eight; 23
        // bits give 1, 24 give 0.
        var unalignedPaddingLength = (8 - input.Count % 8) % 8;
        // Growing the array fills the new tail positions with false, which provides both the eight
        // header slots and the zero alignment bits.
        input.Length = input.Count + 8 + unalignedPaddingLength;
        // LeftShift moves bits toward higher indices here, freeing indices 0 to 7 for the header;
        // it changes input in place, so input and conversionResult are one array.
        var conversionResult = input.LeftShift(8);
        for (var i = 1; i <= 8; i++)
        {
            // The padding count is written MSB-first into the first eight bits; a count of 1 gives
            // 00000001.
            input[i - 1] = ((1 << (8 - i)) & unalignedPaddingLength) != 0;
        }

        return conversionResult;
    }

    /// <summary>
    /// Removes padding bits, and sets initial length of <see cref="BitArray"/> based on its first 8 bits, that contain
    /// the number of alignment bits appended at its end.
    /// Transmitter stream: 00000001101010100010010010010010 (8 header bits, 1 alignment bit added)
    /// Initial protocol:   10101010001001001001001          (removal of padding bits)
    /// </summary>
    /// <typeparam name="T">Type of the output data</typeparam>
    /// <param name="builder">Conversion flow builder</param>
    /// <returns>Instance of <see cref="IConverterBuilder{TInput,TOutput}"/> with added removal of Padding bits step</returns>
    public static IConverterBuilder<T, BitArray> AddPaddingRemovalStep<T>(this IConverterBuilder<T, BitArray> builder)
    {
        return builder.AddConversion(RemovePadding);
    }

    private static BitArray RemovePadding(BitArray input)
    {
        var unalignedPaddingLength = 0;
        for (var i = 1; i <= 8; i++)
        {
            // Reads the header MSB-first, mirroring AddPadding, so the count recovered matches the
            // one written.
            unalignedPaddingLength |= input[i - 1] ? 1 << (8 - i) : 0;
        }

        // Shifts the data back down to index 0; the header is discarded and its eight freed
        // positions end up at the tail.
        var conversionResult = input.RightShift(8);
        // Drops both the eight freed positions and the alignment bits; a header count larger than
        // the remaining bits makes the length negative and the assignment throws.
        conversionResult.Length = conversionResult.Count - (8 + unalignedPaddingLength);

        return conversionResult;
    }

    /// <summary>
    /// Adds a format length verification step to the builder.
    /// </summary>
    /// <typeparam name="T">Type of the output data</typeparam>
    /// <param name="builder">Conversion flow builder</param>
    /// <param name="expectedLength">Expected number of bits in converted protocol</param>
    /// <returns>Instance of <see cref="IConverterBuilder{TInput,TOutput}"/> with added format length verification step</returns>
    public static IConverterBuilder<T, BitArray> AddFormatLengthVerification<T>(this IConverterBuilder<T, BitArray> builder, int expectedLength)
    {
        return builder.AddConversion(VerifyFormatLength, expectedLength);
    }

    private static BitArray VerifyFormatLength(BitArray input, int expectedLength)
    {
        if (input.Count != expectedLength)
        {
            // Runs before parity is checked, so parity never indexes a stream of the wrong length.
            throw new PacsFormatException($"Incorrect PACS data length, expected {expectedLength} bits but was {input.Count} bits.");
        }

        return input;
    }

    /// <summary>
    /// Verifies parity of the converted data based on provided options.
    /// </summary>
    /// <typeparam name="T">Type of the output data</typeparam>
    /// <param name="builder">Conversion flow builder</param>
    /// <param name="options">Optional arguments for selecting desired type of parity, and position in converted protocol (<see cref="BitParityPosition"/> for more details)</param>
    /// <returns>Instance of <see cref="IConverterBuilder{TInput,TOutput}"/> with added parity verification step</returns>
    public static IConverterBuilder<T, BitArray> AddParityBitVerification<T>(this IConverterBuilder<T, BitArray> builder, DataConsistencyCheckOptions options)
    {
        return builder.AddConversion(VerifyDataConsistency, options);
    }

    private static BitArray VerifyDataConsistency(BitArray input, DataConsistencyCheckOptions options)
    {
        // Copying into a bool array allows the protected ranges to be sliced with C# range syntax.
        var buffer = new bool[input.Count];
        input.CopyTo(buffer, 0);
        // Ranges are end-exclusive and are read on the full stream, parity bits included, so they
        // have to be given in final stream positions.
        var onesInData = options.ProtectedDataRanges.Sum(r => buffer[r].Sum(bit => bit ? 1 : 0));
        // The expected bit brings the total count of ones to even for Even and to odd for Odd; 3
        // ones give true under Even and false under Odd.
        var expectedParity = options.Parity switch
        {
            Parity.Even => onesInData % 2 == 1,
            Parity.Odd => onesInData % 2 == 0,
            _ => throw new InvalidOperationException("Parity can be either even or odd.")
        };
        // Any position other than Begin and End falls back to the first bit.
        var parityBitIndex = options.BitParityPosition switch
        {
            BitParityPosition.Begin => 0,
            BitParityPosition.End => input.Count - 1,
            _ => 0
        };

        if (expectedParity != input[parityBitIndex])
        {
            throw new PacsFormatException("PACS data corrupted, data consistency check failed.");
        }

        return input;
    }

    /// <summary>
    /// Adds the data consistency step to the builder.
    /// </summary>
    /// <typeparam name="T">Type of the output data</typeparam>
    /// <param name="builder">Conversion flow builder</param>
    /// <param name="options">Optional arguments for selecting desired type of parity, and position in converted protocol (<see cref="BitParityPosition"/> for more details)</param>
    /// <returns>Instance of <see cref="IConverterBuilder{TInput,TOutput}"/> with added parity step</returns>
    public static IConverterBuilder<T, BitArray> AddParityBit<T>(this IConverterBuilder<T, BitArray> builder, DataConsistencyCheckOptions options)
    {
        return builder.AddConversion(SetDataConsistencyCheck, options);
    }

    private static BitArray SetDataConsistencyCheck(BitArray input, DataConsistencyCheckOptions options)
    {
        // One extra bit is added for each call, so chaining several parity steps grows the stream
        // by one bit per step.
        input.Length += 1;
        if (options.BitParityPosition == BitParityPosition.Begin)
        {
            // Makes room at index 0; all existing bits move up by one.
            input = input.LeftShift(1);
        }

        var buffer = new bool[input.Count];
        input.CopyTo(buffer, 0);

        var onesInData = options.ProtectedDataRanges.Sum(r =>
        {
            // Ranges are written against the stream before this bit is inserted, so a leading bit
            // moves each range up by one; a trailing bit leaves indices unchanged.
            var parityOffsetRange = options.BitParityPosition switch
            {
                BitParityPosition.Begin => new Range(r.Start.Value + 1, r.End.Value + 1),
                _ => r
            };

            return buffer[parityOffsetRange].Sum(bit => bit ? 1 : 0);
        });

        // Same rule as in verification: the bit set makes the ones count even for Even and odd for
        // Odd.
        var parity = options.Parity switch
        {
            Parity.Even => onesInData % 2 == 1,
            Parity.Odd => onesInData % 2 == 0,
            _ => throw new InvalidOperationException("Parity can be either even or odd.")
        };

        if (options.BitParityPosition == BitParityPosition.Begin)
        {
            input[0] = parity;
        }
        else
        {
            input[input.Length - 1] = parity;
        }

        return input;
    }

    /// <summary>
    /// Adds an instance of type <typeparamref name="T"/> to the <see cref="BitArray"/>
    /// </summary>
    /// <typeparam name="T">Any type that implements <see cref="IConvertible"/></typeparam>
    /// <param name="input">Stream protocol to which PACS value will be appended.</param>
    /// <param name="parameter">Any number type.</param>
    /// <param name="count">Amount of bits to take into account.</param>
    /// <remarks>
    /// The input value is taken as a 64-bit number.
    /// Callers validate its range using <see cref="VerifyMaximumInputValue{T}"/>.
    /// </remarks>
    /// <returns>Reference to passed <see cref="BitArray"/></returns>
    public static BitArray AddPacsData<T>(this BitArray input, T parameter, int count) where T : IConvertible
    {
        var offset = 0;
        if (input != null)
        {
            offset = input.Count;
            // A growing array keeps its earlier bits, so successive calls append fields in the
            // order they are called.
            input.Length += count;
        }
        else
        {
            input = new BitArray(count);
        }

        // Writes the low count bits MSB-first; higher bits of the value are dropped without any
        // error, which is why callers check the maximum first.
        for (var i = 1; i <= count; i++)
        {
            input[offset++] = (Convert.ToUInt64(parameter) & (1UL << (count - i))) != 0;
        }

        return input;
    }

    /// <summary>
    /// Converts a <see cref="BitArray"/> section to a number of type <typeparamref name="T"/>.
    /// </summary>
    /// <typeparam name="T">Any type that implements <see cref="IConvertible"/></typeparam>
    /// <param name="input">Input data from which number will be retrieved</param>
    /// <param name="index">Starting index</param>
    /// <param name="count">Count of bits to consider</param>
    /// <returns>Converted number from PACS data</returns>
    /// <exception cref="InvalidCastException">Incompatible type of converted data size could not be down-cast to target type</exception>
    public static T GetPacsData<T>(this BitArray input, int index, int count) where T : IConvertible
    {
        var num = 0lu;
        for (var i = 0; i < count; i++)
        {
            // Reads count bits MSB-first from index; it is the inverse of AddPacsData for the same
            // width.
            num |= input[i + index] ? 1lu << (count - 1 - i) : 0;
        }

        // ChangeType throws OverflowException when the value does not fit in T.
        return (T)Convert.ChangeType(num, typeof(T));
    }

    /// <summary>
    /// Verifies that passed value does not exceed desired limit.
    /// </summary>
    /// <typeparam name="T">Type of the parameter that implements <see cref="IConvertible"/></typeparam>
    /// <param name="parameter">Input parameter subjected for conversion</param>
    /// <param name="maximumValue">Maximum value that is allowed to be passed to the corresponding serializer</param>
    /// <exception cref="InvalidOperationException">Thrown if the value exceed expected range</exception>
    public static void VerifyMaximumInputValue<T>(T parameter, ulong maximumValue) where T : IConvertible
    {
        // The value is widened to 64 bits first; a negative signed value makes ToUInt64 throw
        // OverflowException.
        if (Convert.ToUInt64(parameter) > maximumValue)
        {
            throw new InvalidOperationException($"Parameter value: {parameter} exceed maximum value: {maximumValue}");
        }
    }
}
