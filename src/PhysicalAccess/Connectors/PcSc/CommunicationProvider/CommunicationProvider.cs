/*
 * Keeps one PC/SC connection per reader name, all drawn from a single resource-manager context
 * that is created lazily. Connect stores a handle in a dictionary keyed by reader name. The
 * request, transmit, control and attribute methods look that handle up and throw
 * InvalidOperationException when it is missing, invalid or closed, so Connect must come first for
 * each reader. Disconnect disposes the handle and stores null under the name. When the context is
 * found missing, invalid or closed, RenewContext disposes every stored connection before replacing
 * it, so any access to the context can drop all readers. Each operation logs its outcome and
 * rethrows failures.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using NLog;
using QuaroFen.Tortenix.Workbench.Core.DiagnosticLogs;
using QuaroFen.Tortenix.Workbench.Core.Utilities;
using Guard = QuaroFen.Tortenix.Workbench.Core.Utilities.Guard;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.ResourceManager;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.SmartCardConnection;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.CommunicationProvider
{
    internal class CommunicationProvider : ICommunicationProvider
    {
        /// <summary>
        /// Source of new contexts, used by RenewContext.
        /// </summary>
        private readonly IFactory<ISmartCardResourceManagerContext> _resourceManagerFactory;
        /// <summary>
        /// Backing field for ConnectionProviderHandle; null until the first access.
        /// </summary>
        private ISmartCardResourceManagerContext _connectionProviderHandle;
        private readonly ILogger _logger;
        /// <summary>
        /// Reader name to handle; a key can hold null after Disconnect, which the lookups treat
        /// like a missing entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, ISmartCardConnection> _connections;

        /// <summary>
        /// Lazily creates the context and replaces it once it is invalid or closed. Replacing it
        /// goes through RenewContext, which also releases every stored connection, so all readers
        /// must connect again.
        /// </summary>
        private ISmartCardResourceManagerContext ConnectionProviderHandle
        {
            get
            {
                if (_connectionProviderHandle == null ||
                    _connectionProviderHandle.IsInvalid ||
                    _connectionProviderHandle.IsClosed)
                {
                    RenewContext();
                }

                return _connectionProviderHandle;
            }
        }
        
        public CommunicationProvider(IFactory<ISmartCardResourceManagerContext> resourceManagerFactory, IDiagnosticLogger diagnosticLogger)
        {
            Guard.ThrowIf.ArgumentIsNull(resourceManagerFactory, nameof(resourceManagerFactory));
            Guard.ThrowIf.ArgumentIsNull(diagnosticLogger, nameof(diagnosticLogger));
            _resourceManagerFactory = resourceManagerFactory;
            _logger = diagnosticLogger.GetLogger<CommunicationProvider>();
            _connections = new ConcurrentDictionary<string, ISmartCardConnection>();
        }

        /// <summary>
        /// A missing, invalid or closed handle is replaced by a fresh one; a live handle is
        /// reconnected in place. The resulting handle is stored only if no exception escapes.
        /// </summary>
        public void Connect(string pcscReaderName, AccessMode mode, ProtocolId protocol)
        {
            var connection = GetConnectionHandle(pcscReaderName);
            try
            {
                // The same check the request methods use, so after Connect returns they accept
                // this reader.
                if (IsBrokenOrNoConnection(connection))
                {
                    try
                    {
                        // Reading ConnectionProviderHandle may renew the context, which also
                        // disposes and removes every other reader's stored connection.
                        connection = ConnectionProviderHandle.AcquireConnectionHandle(pcscReaderName, mode, protocol);
                    }
                    catch (PcScException ex) when (ex.PcScError == PcScError.ScardESharingViolation)
                    {
                        // Sharing Violation only appears if a prior connection was Exclusive. The previous connection didn't work.
                        Disconnect(pcscReaderName, CardAction.Leave);
                        // Retries in Shared mode whatever mode was asked for, e.g. a request for
                        // Exclusive that meets a sharing violation ends as a Shared connection.
                        connection = ConnectionProviderHandle.AcquireConnectionHandle(pcscReaderName, AccessMode.Shared, protocol);
                    }
                }
                else
                {
                    try
                    {
                        // Leave keeps the card as it is while access mode and protocol change on
                        // the existing handle.
                        connection.Reconnect(CardAction.Leave, mode, protocol);
                    }
                    catch (PcScException ex)
                    {
                        _logger.Warn($"Reconnect failed: reader={pcscReaderName}, reason={ex.Message}");
                        // If reconnecting fails, the old handle is released and a new one is
                        // acquired instead. Only this second failure reaches the outer catch and
                        // is rethrown.
                        connection.Dispose();
                        connection = ConnectionProviderHandle.AcquireConnectionHandle(pcscReaderName, mode, protocol);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the old handle's mode, or an empty value when none was stored, and rethrows
                // the original exception.
                _logger.Info($"Failed tp establish connection to reader={pcscReaderName}, accessMode={connection?.AccessMode}, due to {ex.Message}");
                throw;
            }

            // Adds the entry or overwrites the old one for this reader.
            SetConnectionHandle(pcscReaderName, connection);
            _logger.Info($"Connection established: reader={pcscReaderName}, accessMode={connection?.AccessMode}, ");
        }

        private ISmartCardConnection GetConnectionHandle(string pcscReaderName)
        {
            Guard.ThrowIf.ArgumentIsNull(pcscReaderName, nameof(pcscReaderName));
            // Linear scan over a snapshot; an absent key yields the default pair, whose Value is
            // null.
            return _connections.FirstOrDefault(pair => pair.Key == pcscReaderName).Value;
        }

        private void SetConnectionHandle(string pcscReaderName, ISmartCardConnection connection)
        {
            Guard.ThrowIf.ArgumentIsNull(pcscReaderName, nameof(pcscReaderName));
            // The indexer adds or replaces; storing null keeps the key present.
            _connections[pcscReaderName] = connection;
        }

        /// <summary>
        /// Does nothing when no handle, or a null one, is stored for the reader.
        /// </summary>
        public void Disconnect(string pcscReaderName, CardAction actionOnDispose)
        {
            Guard.ThrowIf.ArgumentIsNull(pcscReaderName, nameof(pcscReaderName));
            var connection = GetConnectionHandle(pcscReaderName);
            if (connection == null)
            {
                return;
            }

            // Set before Dispose, so the handle is released with the requested card action.
            connection.CardActionOnDispose = actionOnDispose;
            connection.Dispose();
            SetConnectionHandle(pcscReaderName, null);

            _logger.Info($"Reader disconnected: name={pcscReaderName} with disposition={actionOnDispose}");
        }

        /// <summary>
        /// Unlike the request methods, this needs only a non-null stored handle and does not check
        /// whether it is invalid or closed.
        /// </summary>
        public void Reconnect(string pcscReaderName, AccessMode mode, ProtocolId protocol, CardAction actionOnDispose)
        {
            Guard.ThrowIf.ArgumentIsNull(pcscReaderName, nameof(pcscReaderName));
            var connection = GetConnectionHandle(pcscReaderName);
            if (connection == null)
            {
                throw new InvalidOperationException("Prior PC/SC Connect is required for this operation.");
            }

            // The card action given by the caller is applied as part of the reconnect, not saved
            // for later disposal.
            connection.Reconnect(actionOnDispose, mode, protocol);
            SetConnectionHandle(pcscReaderName, connection);
            _logger.Info($"Reconnection established: reader={pcscReaderName}, accessMode={connection?.AccessMode}.");
        }

        public void SendRequest(string pcscReaderName, IRequest request)
        {
            Guard.ThrowIf.ArgumentIsNull(pcscReaderName, nameof(pcscReaderName));
            var connection = GetConnectionHandle(pcscReaderName);
            if (IsBrokenOrNoConnection(connection))
            {
                throw new InvalidOperationException("Prior PC/SC Connect is required for this operation.");
            }

            try
            {
                // A Direct-mode connection sends the request as an escape command to the reader;
                // every other mode transmits it as an APDU.
                var rawResponse = connection.AccessMode == AccessMode.Direct
                    ? connection.SendEscapeCommand(request.GetRawRequest())
                    : connection.Transmit(request.GetRawRequest());
                // The response bytes are handed back through the request object rather than
                // returned.
                request.SetRawResponse(rawResponse.ToArray());
                _logger.Info($"APDU command sent: reader={pcscReaderName}, request={request.GetRawRequest().ToHexString(true)}, response={rawResponse.ToArray().ToHexString(true)}");
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to send APDU command: reader={pcscReaderName}, request={request.GetRawRequest().ToHexString(true)}, reason={ex.Message}");
                throw;
            }

        }

        /// <summary>
        /// Returns the raw response bytes; rawBytes are sent unchanged.
        /// </summary>
        public byte[] Transmit(string pcscReaderName, byte[] rawBytes)
        {
            Guard.ThrowIf.ArgumentIsNull(pcscReaderName, nameof(pcscReaderName));
            var connection = GetConnectionHandle(pcscReaderName);
            if (IsBrokenOrNoConnection(connection))
            {
                throw new InvalidOperationException("Prior PC/SC Connect is required for this operation.");
            }

            try
            {
                var response = connection.Transmit(rawBytes).ToArray();
                _logger.Info($"APDU command sent: reader={pcscReaderName}, request={rawBytes.ToHexString(true)}, response={response.ToHexString(true)}");
                return response;
            }
            catch (PcScException ex) when (ex.PcScError == PcScError.ScardECommDataLost)
            {
                //try transmission second time (after Win10 sleep mode)
                _logger.Error($"Re-try of sending APDU command: reader={pcscReaderName}, request={rawBytes.ToHexString(true)}, reason={ex.Message}");
                // Single retry on the same handle. An exception from this call does not reach the
                // general catch below, so it goes to the caller without that error log.
                return connection.Transmit(rawBytes).ToArray();
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to send APDU command: reader={pcscReaderName}, request={rawBytes.ToHexString(true)}, reason={ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Sends the control code and bytes over the stored handle and returns the response as an
        /// array.
        /// </summary>
        public byte[] Control(string pcscReaderName, uint controlCode, byte[] rawBytes)
        {
            Guard.ThrowIf.ArgumentIsNull(pcscReaderName, nameof(pcscReaderName));
            var connection = GetConnectionHandle(pcscReaderName);
            if (IsBrokenOrNoConnection(connection))
            {
                throw new InvalidOperationException("Prior PC/SC Connect is required for this operation.");
            }

            try
            {
                var response = connection.Control(controlCode, rawBytes).ToArray();
                _logger.Info($"APDU control sent: reader={pcscReaderName}, request={rawBytes.ToHexString(true)}, response={response.ToHexString(true)}");
                return response;
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to send APDU control: reader={pcscReaderName}, request={rawBytes.ToHexString(true)}, reason={ex.Message}");
                throw;
            }
        }


        /// <summary>
        /// Reads one attribute over the stored handle; the bytes come back as an array.
        /// </summary>
        public byte[] GetAttrib(string pcscReaderName, SmartCardAttributeId attrId)
        {
            Guard.ThrowIf.ArgumentIsNull(pcscReaderName, nameof(pcscReaderName));
            var connection = GetConnectionHandle(pcscReaderName);
            if (IsBrokenOrNoConnection(connection))
            {
                _logger.Error("Prior PC / SC Connect is required for this operation.");
                throw new InvalidOperationException("Prior PC/SC Connect is required for this operation.");
            }

            try
            {
                var response = connection.GetAttribute(attrId).ToArray();
                _logger.Info($"GetAttribute command sent: reader={pcscReaderName}, attrId={attrId}, response={response.ToHexString(true)}");
                return response;
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to send GetAttrib: reader={pcscReaderName}, attrId={attrId}, reason={ex.Message}");
                throw;
            }
        }


        /// <summary>
        /// Writes one attribute over the stored handle; the bytes are passed on as a list.
        /// </summary>
        public void SetAttrib(string pcscReaderName, SmartCardAttributeId attrId, byte[] attrVal)
        {
            Guard.ThrowIf.ArgumentIsNull(pcscReaderName, nameof(pcscReaderName));
            var connection = GetConnectionHandle(pcscReaderName);
            if (IsBrokenOrNoConnection(connection))
            {
                throw new InvalidOperationException("Prior PC/SC Connect is required for this operation.");
            }

            try
            {
                connection.SetAttribute(attrId, attrVal.ToList());
                _logger.Info($"GetAttribute command sent: reader={pcscReaderName}, attrId={attrId}, atrVal={attrVal.ToHexString(true)}");
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to send SetAttrib: reader={pcscReaderName}, attrId={attrId}, attrVal={attrVal.ToHexString(true)}, reason={ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Public as well as called from ConnectionProviderHandle, so a caller can force every
        /// reader to connect again.
        /// </summary>
        public void RenewContext()
        {
            // Existing connections are disconnected with their card actions, and the old context
            // is released, before the new one is established.
            foreach (var connection in _connections.Values)
            {
                // The null check skips entries left by Disconnect.
                connection?.Dispose();
            }

            // Clearing after disposal ensures no disposed handle stays reachable by reader name.
            _connections.Clear();
            _connectionProviderHandle?.Dispose();
            // The old context is disposed before the new one is made, so the two never coexist.
            _connectionProviderHandle = _resourceManagerFactory.Create();
        }

        /// <summary>
        /// Null, invalid and closed are treated alike; Connect uses this to choose between
        /// acquiring and reconnecting, the request methods to refuse work.
        /// </summary>
        private bool IsBrokenOrNoConnection(ISmartCardConnection connection)
        {
            return connection == null || connection.IsInvalid || connection.IsClosed;
        }
    }
}
