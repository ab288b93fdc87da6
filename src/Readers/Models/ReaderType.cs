/*
 * Names each reader type the models report, each with a readable Description attribute for
 * display. Each Aviator model fixes one value and NotSupportedReaderModel uses NotSupported. The
 * 5127 provider chooses between the two Gen2 values from the product name.
 */
using System.ComponentModel;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models
{
    internal enum ReaderType
    {
        [Description("Generic reader")]
        Generic,
        [Description("Not supported reader")]
        NotSupported,
        [Description("Not recognized reader")]
        NotRecognized,
        [Description("D323 smart card reader")]
        D323Smartcard,
        [Description("Generic USB smart card reader")]
        GenericSmartCard,
        [Description("3021 reader")]
        OK3021,
        [Description("3121 reader")]
        OK3121,
        [Description("5022 reader")]
        OK5022,
        [Description("5127 Gen2 reader")]
        OK5127Gen2,
        [Description("5127 Gen2 Mini reader")]
        OK5127Gen2Mini,
        [Description("Apollo SE processor")]
        ApolloSEProcessor
    }
}
