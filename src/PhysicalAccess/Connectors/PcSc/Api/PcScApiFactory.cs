/*
 * Picks the native PC/SC binding for the running operating system, checking Windows, then macOS,
 * then Linux, and builds a new instance on every call. The connection and resource-manager
 * factories reuse that same selection, so all three return the same kind of object. An unsupported
 * platform makes each of them throw PlatformNotSupportedException.
 */
using System;
using System.Runtime.InteropServices;
using QuaroFen.Tortenix.Workbench.Core.Utilities;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api
{
    internal class PcScApiFactory: IFactory<IPcScApi>,
                                          IFactory<IPcScConnectionApi>,
                                          IFactory<IPcScResourceManagerApi>
    {
        IPcScApi IFactory<IPcScApi>.Create()
        {
            IPcScApi instance;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                instance = new Interop.PcScWinSCard();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                instance = new Interop.PcScOsX();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                instance = new Interop.PcScLite();
            }
            else
            {
                throw new PlatformNotSupportedException($"{this} could not create instance of {nameof(IPcScApi)} which would support {RuntimeInformation.OSDescription}");
            }

            return instance;
        }

        /// <summary>
        /// Returns a fresh full API object seen through the narrower interface; it is not shared
        /// with objects returned by the other Create methods.
        /// </summary>
        IPcScResourceManagerApi IFactory<IPcScResourceManagerApi>.Create()
        {
            return ((IFactory<IPcScApi>)this).Create();
        }

        IPcScConnectionApi IFactory<IPcScConnectionApi>.Create()
        {
            return ((IFactory<IPcScApi>)this).Create();
        }
    }
}
