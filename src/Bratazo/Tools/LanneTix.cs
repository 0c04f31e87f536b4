/*
 * Declares the context contracts that separate firmware-upgrade steps depend on, each listing only
 * the members its step reads or calls. Most include a Log method, and several share the device
 * Address, the Version byte array and VersionFromString. This lets one context object implement
 * many of these interfaces with a single set of members.
 */
using System;
using System.IO.Compression;
using System.Windows;

namespace Bratazo.Tools
{
    /// <summary>
    /// No access modifier is given, so these interfaces are internal to their assembly.
    /// </summary>
    interface IHttpCheckFirmwareVersionContext
    {
        void Log(string logMessage);
        string Address { get; }
        byte[] Version { get; }
        void VersionFromString(string versionString);
        Boolean CheckVersion();
    }

    interface IExtractUpgradeFileContext
    {
        void Log(string logMessage);
        string UpgradePath { get; }
        string UpgradeFile { get; }
        string UploadPath { get; }
    }

    interface IHttpVerifyFirmwareVersionContext
    {
        void Log(string logMessage);
        void VersionFromString(string versionString);
        Boolean VerifyVersion();
        string Address { get; }
        Byte[] Version { get; }
    }

    interface IUploadFilesContext
    {
        void Log(string logMessage);
        string UploadPath { get; }
        string Address { get; }
        string Password { get; }
        Byte[] Version { get; }
    }

    /// <summary>
    /// Its members are the same as IHttpVerifyFirmwareVersionContext, so one class implementing
    /// both meets both with one set of members.
    /// </summary>
    interface IHttpResetContext
    {
        void Log(string logMessage);
        void VersionFromString(string versionString);
        Boolean VerifyVersion();
        string Address { get; }
        Byte[] Version { get; }
    }

    interface IWaitRestartContext
    {
        void Log(string logMessage);
        int WaitTime { get; }
    }

    /// <summary>
    /// Of these interfaces, only this one has the manufacturer members, beside the version members
    /// and the two enabled flags.
    /// </summary>
    interface IHttpCheckFirmwareContext
    {
        void Log(string logMessage);
        bool VersionCheckEnabled { get; }
        void VersionFromString(string versionString);
        byte[] Version { get; }

        bool ManufacturerCheckEnabled { get; }
        void ManufacturerFromString(string manufacturerString);
        byte[] Manufacturer { get; }

        Boolean CheckVersion();

        string Address { get; }
    }
}
