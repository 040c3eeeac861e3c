// Stand-in for the service's server: blobs (v1 multipart and v3 direct upload), the signed storage URLs they are
// served from, error reports, countries.
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxraRia.StandInServer;

public sealed partial class ServerState
{
    private Blob NewBlob(long firmId, string filename, string contentType, byte[] bytes)
    {
        var blob = new Blob
        {
            SignedId = RandomToken(18),
            FirmId = firmId,
            Filename = filename,
            ContentType = contentType,
            Data = bytes,
            Checksum = Convert.ToBase64String(MD5.HashData(bytes)),
            DeclaredByteSize = bytes.Length,
            Status = "completed",
            IsESigned = LooksESigned(bytes),
        };
        Blobs[blob.SignedId] = blob;
        return blob;
    }

    /// <summary>A PDF that carries a signature dictionary counts as e-signed.</summary>
    private static bool LooksESigned(byte[] bytes) =>
        bytes.AsSpan().StartsWith("%PDF"u8) && (bytes.AsSpan().IndexOf("/ByteRange"u8) >= 0 || bytes.AsSpan().IndexOf("/Type /Sig"u8) >= 0);

    public static string MimeOf(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".txt" => "text/plain",
        ".csv" => "text/csv",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        _ => "application/octet-stream",
    };

    private static JObject BlobV1Json(Blob b) => new()
    {
        ["signed_id"] = b.SignedId,
        ["filename"] = b.Filename,
        ["content_type"] = b.ContentType,
        ["byte_size"] = b.Data?.LongLength ?? 0,
        ["checksum"] = b.Checksum,
        ["created_at"] = b.CreatedAt,
        ["metadata"] = new JObject { ["is_esigned"] = b.IsESigned },
    };

    /// <summary>POST /v1/blobs/[?verify_checksum=md5hex] (multipart "file").</summary>
    public JObject UploadBlobV1(Session session, string filename, string? contentType, byte[] bytes, string? verifyChecksumHex)
    {
        if (!string.IsNullOrEmpty(verifyChecksumHex))
        {
            var actual = Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant();
            if (!string.Equals(actual, verifyChecksumHex, StringComparison.OrdinalIgnoreCase))
            {
                throw new ApiError(422, "validation_error", "Checksum mismatch")
                {
                    Validation = new JObject { ["checksum_mismatch"] = $"expected {verifyChecksumHex}, got {actual}" },
                };
            }
        }

        lock (_gate)
        {
            var blob = NewBlob(session.Firm.Id, filename, string.IsNullOrEmpty(contentType) ? MimeOf(filename) : contentType, bytes);
            _logger.LogInformation("Blob {Id} uploaded (v1): {Name}, {Size} bytes", blob.SignedId, filename, bytes.Length);
            return new JObject { ["blob"] = BlobV1Json(blob) };
        }
    }

    /// <summary>DELETE /v1/blobs/{signedId}: only a blob that no document holds.</summary>
    public void DeleteBlob(Session session, string signedId)
    {
        lock (_gate)
        {
            if (!Blobs.TryGetValue(signedId, out var blob) || blob.FirmId != session.Firm.Id) throw ApiError.NotFound("Blob");
            if (Docs.Any(d => d.BlobId == signedId)) throw ApiError.Invalid("blob", "Blob is attached to a document");
            Blobs.Remove(signedId);
        }
    }

    /// <summary>POST /v3/blobs/: a blob record waiting for its bytes, with the storage URL and headers to PUT them with.
    /// The request's keys are read in any casing (fileName, file_name, …).</summary>
    public JObject CreateBlobV3(Session session, JObject body, string origin)
    {
        var fields = (body["blob"] as JObject ?? body).Properties()
            .ToDictionary(p => p.Name.Replace("_", "").ToLowerInvariant(), p => p.Value);
        string? Field(params string[] names) => names.Select(n => fields.GetValueOrDefault(n)).FirstOrDefault(v => v != null)?.ToString();
        var filename = Field("filename") ?? throw ApiError.Invalid("filename", "Filename can't be blank");
        var checksum = Field("checksumbase64", "checksum") ?? throw ApiError.Invalid("checksum", "Checksum can't be blank");
        if (!long.TryParse(Field("bytesize"), out var byteSize) || byteSize < 0) throw ApiError.Invalid("byte_size", "Byte size is not a number");
        var contentType = Field("contenttype") ?? MimeOf(filename);
        lock (_gate)
        {
            var blob = new Blob
            {
                SignedId = RandomToken(18),
                FirmId = session.Firm.Id,
                Filename = filename,
                ContentType = contentType,
                Checksum = checksum,
                DeclaredByteSize = byteSize,
                Status = "uploading",
            };
            Blobs[blob.SignedId] = blob;
            var headers = new JObject { ["Content-Type"] = contentType, ["Content-MD5"] = checksum };
            return new JObject
            {
                ["blob"] = new JObject
                {
                    ["signed_id"] = blob.SignedId,
                    ["status"] = blob.Status,
                    ["blob_path"] = $"blobs/{blob.SignedId}",
                    ["direct_upload"] = new JObject
                    {
                        ["url"] = StorageUrl(origin, "uploads", blob.SignedId),
                        ["headers"] = headers.ToString(Formatting.None),
                    },
                },
            };
        }
    }

    /// <summary>PUT {direct_upload.url}: the storage takes the bytes (checking Content-MD5), then the blob is checked
    /// against what the create call declared: "completed" when it matches, "failed" when not.</summary>
    public void PutDirectUpload(string signedId, long expires, string? signature, string? contentMd5, byte[] bytes)
    {
        CheckStorageSignature("uploads", signedId, expires, signature);
        var md5 = Convert.ToBase64String(MD5.HashData(bytes));
        if (contentMd5 != null && contentMd5 != md5)
            throw new ApiError(400, "bad_digest", "The Content-MD5 you specified did not match what we received.");
        lock (_gate)
        {
            if (!Blobs.TryGetValue(signedId, out var blob)) throw ApiError.NotFound("Blob");
            if (blob.Status != "uploading") throw new ApiError(409, "conflict", "The blob already has its bytes.");
            blob.Data = bytes;
            blob.IsESigned = LooksESigned(bytes);
            blob.Status = md5 == blob.Checksum && bytes.LongLength == blob.DeclaredByteSize ? "completed" : "failed";
            _logger.LogInformation("Blob {Id} uploaded (direct): {Name}, {Size} bytes, {Status}", signedId, blob.Filename, bytes.Length, blob.Status);
        }
    }

    /// <summary>GET /v3/blobs/{signedId}.</summary>
    public JObject GetBlobV3(Session session, string signedId, string origin)
    {
        lock (_gate)
        {
            if (!Blobs.TryGetValue(signedId, out var blob) || blob.FirmId != session.Firm.Id) throw ApiError.NotFound("Blob");
            return new JObject
            {
                ["blob"] = new JObject
                {
                    ["signed_id"] = blob.SignedId,
                    ["status"] = blob.Status,
                    ["blob_path"] = $"blobs/{blob.SignedId}",
                    ["download_path"] = blob.Status == "completed" ? $"{origin}/api/v3/blobs/{blob.SignedId}/download" : null,
                    ["preview_path"] = null,
                },
            };
        }
    }

    public Blob BlobOfFirm(Session session, string signedId)
    {
        lock (_gate)
        {
            if (!Blobs.TryGetValue(signedId, out var blob) || blob.FirmId != session.Firm.Id || blob.Data == null) throw ApiError.NotFound("Blob");
            return blob;
        }
    }

    public Blob BlobById(string signedId)
    {
        lock (_gate) return Blobs.TryGetValue(signedId, out var blob) && blob.Data != null ? blob : throw ApiError.NotFound("Blob");
    }

    // ---------------------------------------------------------------- signed storage URLs

    /// <summary>A pre-signed storage URL: /storage/{bucket}/{id}?expires=…&amp;signature=…</summary>
    public string StorageUrl(string origin, string bucket, string id)
    {
        var expires = DateTimeOffset.UtcNow.AddSeconds(bucket == "uploads" ? 3600 : Seed.StorageUrlLifetimeSeconds).ToUnixTimeSeconds();
        return $"{origin}/storage/{bucket}/{id}?expires={expires}&signature={StorageSignature(bucket, id, expires)}";
    }

    private string StorageSignature(string bucket, string id, long expires) =>
        Convert.ToHexString(HMACSHA256.HashData(_signingKey, Encoding.UTF8.GetBytes($"{bucket}/{id}/{expires}"))).ToLowerInvariant();

    /// <summary>An expired or forged storage URL answers 403, as the storage does.</summary>
    public void CheckStorageSignature(string bucket, string id, long expires, string? signature)
    {
        if (signature == null || !CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(signature), Encoding.ASCII.GetBytes(StorageSignature(bucket, id, expires))))
            throw new ApiError(403, "signature_does_not_match", "The request signature does not match.");
        if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > expires)
            throw new ApiError(403, "request_expired", "The storage URL has expired.");
    }

    // ---------------------------------------------------------------- error reports

    /// <summary>POST /v1/error_report/: the form fields and attachments are stored in a folder of their own.</summary>
    public JObject StoreErrorReport(IFormCollection form)
    {
        var root = Path.Combine(StateDir, "error_reports");
        var id = NewId();
        var folder = Path.Combine(root, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{id}");
        Directory.CreateDirectory(folder);
        var fields = new JObject();
        foreach (var (key, value) in form) fields[key] = value.ToString();
        File.WriteAllText(Path.Combine(folder, "fields.json"), fields.ToString(Formatting.Indented));
        var attachments = new JArray();
        foreach (var file in form.Files)
        {
            var name = Path.GetFileName(file.FileName.Trim('"'));
            if (string.IsNullOrEmpty(name)) name = $"attachment-{attachments.Count}";
            using (var target = File.Create(Path.Combine(folder, name))) file.CopyTo(target);
            attachments.Add(new JObject { ["filename"] = name, ["byte_size"] = file.Length });
        }

        _logger.LogInformation("Error report {Id} from {Email} stored in {Folder}", id, (string?)fields["error_report[email]"], folder);
        return new JObject { ["error_report"] = new JObject { ["id"] = id, ["attachments"] = attachments } };
    }

    // ---------------------------------------------------------------- countries

    public JObject Countries() => new()
    {
        ["countries"] = new JArray(Seed.Countries.OrderBy(c => c.Popularity).Select(c => new JObject { ["iso_code"] = c.IsoCode, ["name"] = c.Name })),
    };

    public JObject GeoCountry() => new() { ["location"] = new JObject { ["country_code"] = Seed.GeoCountryCode } };

    /// <summary>GET /v1/cluster_by_country/{iso}: every country is served by this server (its own origin).</summary>
    public JObject ClusterByCountry(string iso, string origin)
    {
        if (!Seed.Countries.Any(c => string.Equals(c.IsoCode, iso, StringComparison.OrdinalIgnoreCase))) throw ApiError.NotFound("Country");
        return new JObject { ["cluster_url"] = origin };
    }
}
