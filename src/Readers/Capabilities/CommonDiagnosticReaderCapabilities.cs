/*
 * Reads the reader's descriptive text items as ASCII strings, running each read through
 * ExecuteWithRetries with the count and delay fixed at construction.
 */
using System;
using System.Text;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;
using QuaroFen.Tortenix.Workbench.Core.Utilities;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities
{
    /// <summary>
    /// The reader's product name, platform and serial number, read as ASCII items.
    /// </summary>
    internal class CommonDiagnosticReaderCapabilities : ReaderItemCapabilities, ICommonDiagnosticReaderCapabilities
    {
        /// <summary>
        /// Passed unchanged to ExecuteWithRetries on every read; the base model and the 5127
        /// provider both pass zero for the count and the delay.
        /// </summary>
        private readonly int _retries;
        private readonly int _retryDelayMs;

        public CommonDiagnosticReaderCapabilities(IReaderApi readerApi, int retries, int retryDelayMs) : base(readerApi)
        {
            _retries = retries;
            _retryDelayMs = retryDelayMs;
        }

        public string GetProductName() => GetText(ReaderItem.ProductName);

        public string GetProductPlatform() => GetText(ReaderItem.ProductPlatform);

        public string GetSerialNumber() => GetText(ReaderItem.SerialNumber);

        private string GetText(ReaderItem item)
        {
            string text = null;
            // Trailing NUL padding is trimmed, so a payload reading "ABC" followed by two NUL
            // bytes gives "ABC". The assignment inside the action keeps the text of the last run.
            new Action(() => text = Encoding.ASCII.GetString(GetItem(item)).TrimEnd('\0')).ExecuteWithRetries(_retries, _retryDelayMs);
            return text;
        }
    }
}
