/*
 * Checks that a request is multipart/form-data and walks its sections once. The single file
 * section goes to PortableBackupService.SaveUploadAsync as a stream, and the short password and
 * mode fields are read into strings. The result is an SlbUpload holding the saved path and those
 * fields. If anything throws after the file is saved, the saved file is deleted before the
 * exception propagates.
 */
using SentinelLogBook.Host.Services;

namespace SentinelLogBook.Host.Api;

/// <summary>
/// Streams a multipart SLB upload (max 64 GB) to the managed temp folder
/// without buffering it in server memory, collecting the optional
/// password and mode fields. Rejects Content-Length above the limit up
/// front and a second SLB file in the same request.
/// </summary>
internal static class SlbUploadReader
{
    private const int MaxFieldCharacters = 4096;

    public static async Task<SlbUpload> ReadAsync(
        Microsoft.AspNetCore.Http.HttpRequest request,
        PortableBackupService backups,
        Guid? targetUserId,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.ContentType))
        {
            throw new InvalidOperationException("multipart form required");
        }

        // Only a declared Content-Length is checked, so a body sent without one skips this test.
        // The limit of 68720525312 bytes is 64 GiB plus 1 MiB.
        if (request.ContentLength is { } declared && declared > 68720525312L)
        {
            throw new InvalidOperationException("SLB exceeds the 64 GB upload limit");
        }

        Microsoft.Net.Http.Headers.MediaTypeHeaderValue contentType;
        try
        {
            // Parse throws FormatException on a malformed header; it is rethrown as
            // InvalidOperationException to match every other rejection in this method.
            contentType = Microsoft.Net.Http.Headers.MediaTypeHeaderValue.Parse(request.ContentType);
        }
        catch (FormatException ex)
        {
            throw new InvalidOperationException("invalid multipart content type", ex);
        }

        // The boundary may arrive quoted, so the quotes are stripped before MultipartReader uses
        // it.
        var boundary = Microsoft.Net.Http.Headers.HeaderUtilities.RemoveQuotes(contentType.Boundary).Value;
        if (!string.Equals(contentType.MediaType.Value, "multipart/form-data", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(boundary))
        {
            throw new InvalidOperationException("multipart form required");
        }

        var reader = new Microsoft.AspNetCore.WebUtilities.MultipartReader(boundary, request.Body);
        string? saved = null;
        var password = "";
        var mode = "replace";

        try
        {
            Microsoft.AspNetCore.WebUtilities.MultipartSection? section;
            while ((section = await reader.ReadNextSectionAsync(ct)) is not null)
            {
                // Sections without a parseable form-data Content-Disposition are skipped rather
                // than rejected.
                if (!Microsoft.Net.Http.Headers.ContentDispositionHeaderValue.TryParse(
                        section.ContentDisposition, out var disposition)
                    || disposition is null
                    || !string.Equals(disposition.DispositionType.Value, "form-data", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var name = Microsoft.Net.Http.Headers.HeaderUtilities.RemoveQuotes(disposition.Name).Value ?? "";
                // filename* is used in preference to filename whenever it is present.
                var fileName = Microsoft.Net.Http.Headers.HeaderUtilities.RemoveQuotes(
                    string.IsNullOrWhiteSpace(disposition.FileNameStar.Value) ? disposition.FileName : disposition.FileNameStar).Value;

                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    // A second file section fails the whole request, and the catch below deletes
                    // the file already saved.
                    if (saved is not null)
                    {
                        throw new InvalidOperationException("only one SLB file may be uploaded");
                    }

                    // The section stream is passed straight through, so the file is never held in
                    // memory here.
                    saved = await backups.SaveUploadAsync(section.Body, fileName, targetUserId, ct);
                }
                else if (name is "password" or "mode")
                {
                    // leaveOpen is true, so disposing the reader does not close the section body.
                    // BOM detection is off, so the bytes are decoded as UTF-8 exactly as sent.
                    using var fieldReader = new StreamReader(section.Body, System.Text.Encoding.UTF8, false, 1024, true);
                    var fieldBuffer = new char[MaxFieldCharacters + 1];
                    var fieldLength = await fieldReader.ReadBlockAsync(fieldBuffer.AsMemory(), ct);
                    // Reading stops one character past the cap, so an oversized field is never held whole.
                    if (fieldLength > MaxFieldCharacters)
                    {
                        throw new InvalidOperationException($"multipart field '{name}' is too large");
                    }

                    var fieldValue = new string(fieldBuffer, 0, fieldLength);

                    // A repeated password or mode field overwrites the earlier value; when either
                    // is absent it keeps "" or "replace".
                    if (name == "password")
                    {
                        password = fieldValue;
                    }
                    else
                    {
                        mode = fieldValue;
                    }
                }
            }

            // A form with fields but no file section is rejected, which also makes the catch run.
            if (saved is null)
            {
                throw new InvalidOperationException("SLB file required");
            }

            return new SlbUpload(saved, password, mode);
        }
        catch
        {
            // Only a file saved by this call is removed; a failure inside SaveUploadAsync leaves
            // saved null, so nothing is deleted here.
            if (saved is not null)
            {
                backups.DeleteUploadedFile(saved);
            }

            throw;
        }
    }
}

/// <summary>
/// Path is the value returned by SaveUploadAsync; Mode is "replace" when the form has no mode
/// field.
/// </summary>
internal sealed record SlbUpload(string Path, string Password, string Mode);
