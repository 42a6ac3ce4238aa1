/*
 * Records which native object an upload owns and checks that claim before cleanup. A record starts
 * in the "creating" state, tied to its parent's device and inode, and Bind later adds the object's
 * own identity. It is serialized and written through the native handle. Read turns malformed
 * metadata into a blocked-cleanup error, and Match compares a loaded record with the live parent
 * and entry.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using SelvaVia.Shared.FileTransfer;
using Microsoft.Win32.SafeHandles;

namespace SelvaVia.FileWorker;

[SupportedOSPlatform("windows")]
internal sealed record UploadOwnership(
    int Version,
    string Kind,
    string ParentDevice,
    string ParentInode,
    string Name,
    string? Device = null,
    string? Inode = null,
    string? FileName = null,
    string? FileDevice = null,
    string? FileInode = null,
    DateTimeOffset? Expires = null,
    string State = "creating",
    string? LegacyMarkerDevice = null,
    string? LegacyMarkerInode = null)
{
    /// <summary>
    /// Version is fixed at 1. Device and Inode stay null until Bind, and Match accepts an unbound
    /// record only while State is "creating".
    /// </summary>
    internal static UploadOwnership Creating(
        NativeEntry parent,
        string name,
        string kind,
        string? fileName = null) =>
        new(1, kind, parent.Device, parent.Inode, name, FileName: fileName);

    internal UploadOwnership Bind(NativeEntry entry) => this with
    {
        Device = entry.Device,
        Inode = entry.Inode
    };

    internal byte[] Bytes()
    {
        // Root records are serialized through ManagedUploadRootRecord, which has no file, expiry
        // or legacy-marker fields. Such values are therefore rejected here instead of being
        // silently dropped.
        if (Kind == "root")
        {
            if (FileName is not null || FileDevice is not null ||
                FileInode is not null || Expires.HasValue ||
                LegacyMarkerDevice is not null ||
                LegacyMarkerInode is not null)
            {
                throw Blocked("A root ownership record cannot carry payload fields.");
            }
            return new ManagedUploadRootRecord(
                Version,
                Kind,
                ParentDevice,
                ParentInode,
                Name,
                Device,
                Inode,
                State).Bytes();
        }
        return JsonSerializer.SerializeToUtf8Bytes(this, FileJson.Options);
    }

    internal void Save(NativeEntry entry) => Native.WriteOwnership(entry.Handle, Bytes());

    internal static UploadOwnership? Read(NativeEntry entry)
    {
        var bytes = Native.ReadOwnership(entry.Handle);
        if (bytes is null)
        {
            return null;
        }
        try
        {
            // A JSON literal null deserializes to null. It is turned into a JsonException so that
            // it reports the same blocked error as malformed input.
            return JsonSerializer.Deserialize<UploadOwnership>(bytes, FileJson.Options) ??
                throw new JsonException();
        }
        catch (JsonException)
        {
            throw Blocked("Upload ownership metadata is invalid.");
        }
    }

    internal void Match(NativeEntry parent, NativeEntry entry, string kind)
    {
        // Any drift blocks cleanup: a renamed entry, a different parent, a half-set identity, an
        // unbound record past "creating", or an unknown state. For example, Device "5" with Inode
        // null fails the pairing check.
        if (Version != 1 ||
            Kind != kind ||
            ParentDevice != parent.Device ||
            ParentInode != parent.Inode ||
            Name != Path.GetFileName(entry.Path) ||
            (Device is null) != (Inode is null) ||
            (Device is not null && (Device != entry.Device || Inode != entry.Inode)) ||
            (Device is null && State != "creating") ||
            (State != "creating" && State != "retained" && State != "deleting"))
        {
            throw Blocked("An upload ownership record no longer matches its native object.");
        }
    }

    internal static FileCommandException Blocked(string message) =>
        new("UPLOAD_CLEANUP_BLOCKED", message, false);
}
