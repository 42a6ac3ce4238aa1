/*
 * Immutable record bundling a task's enabled flag, path, executable, arguments, working directory,
 * principal SID and logon-trigger flag, compared by value.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SelvaVia.Shared;

internal sealed record StartupTaskDescription(
    bool Enabled,
    string Path,
    string Executable,
    string Arguments,
    string WorkingDirectory,
    string PrincipalSid,
    bool EnabledLogonTrigger);
