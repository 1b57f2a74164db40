/*
 * Declares plain data records: an update manifest with version, notes and a file list, each file's
 * path, URL, SHA-256 string and size, and a percent-with-message progress report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace ObneTec.Client.Services;

public sealed record UpdateManifest(
    string Version,
    string Notes,
    List<UpdateFile> Files);

public sealed record UpdateFile(
    string Path,
    string Url,
    string Sha256,
    long Size);

public sealed record UpdateProgress(
    double Percent,
    string Message);
