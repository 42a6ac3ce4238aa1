/*
 * Operation and frame-kind enums shared by the file worker and its host.
 */
namespace SelvaVia.Shared.FileTransfer;

public enum FileOperation { Stat, Fetch, List, Archive, Write, Create, ListDirectories, Upload, ReapUploads }
public enum FilePacketKind : byte { Request = 1, Message = 2, Result = 3, Listen = 4 }
