/*
 * Reads enrollment settings appended to the running executable. It scans only the last 64 KiB of
 * the file for the final occurrence of a marker line, then deserializes the JSON that follows, up
 * to the next newline or the end of the buffer. If there is no marker, it returns a default
 * overlay with an empty first value and a built-in API base.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace EvsaVan;

internal static class EnrollmentOverlayReader
{
    private static readonly byte[] Marker = Encoding.UTF8.GetBytes("\nELBEVAN_ENROLLMENT_V1\n");

    public static EnrollmentOverlay Read()
    {
        using FileStream stream = File.OpenRead(Environment.ProcessPath ?? throw new InvalidOperationException("No se encontró el ejecutable actual."));
        // A 10 KB file gives a count of 10 KB and a start position of 0, so it is read whole.
        int count = (int)Math.Min(stream.Length, 64 * 1024);
        stream.Position = stream.Length - count;
        byte[] tail = new byte[count];
        stream.ReadExactly(tail);
        int start = tail.AsSpan().LastIndexOf(Marker);
        if (start < 0) return new EnrollmentOverlay("", "https://elbevan-server.example/soporte/api/v1");
        int jsonStart = start + Marker.Length;
        int lineEnd = Array.IndexOf(tail, (byte)'\n', jsonStart);
        if (lineEnd < 0) lineEnd = tail.Length;
        return JsonSerializer.Deserialize<EnrollmentOverlay>(tail.AsSpan(jsonStart, lineEnd - jsonStart), Json.Options)
               ?? throw new InvalidOperationException("La información del enlace no es válida.");
    }
}
