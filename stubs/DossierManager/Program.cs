// Stand-in for the dossier manager server: answers the six endpoints that the plug-in calls, keeps
// dossiers and documents in memory and prints one line per handled request with what it stored.
// Start: dotnet run --project stubs/DossierManager -- --urls http://127.0.0.1:5080 --ApiKey <key>
using System.IO.Compression;
using System.Text.Json;
using Octobox.Dossiers.Contracts.V1.Document.Enums;

DossierManagerServer.Create(args).Run();

public class StoredDossier
{
    public int Id { get; set; }
    public Dictionary<string, string> Fields { get; set; }
}

public class StoredDocument
{
    public Guid Id { get; set; }
    public int DossierId { get; set; }
    public Guid? ParentDocumentId { get; set; }
    public string FileName { get; set; }
    public long Size { get; set; }
    public Dictionary<string, string> Fields { get; set; }
    public Dictionary<string, byte[]> Files { get; } = new();
    public Dictionary<string, string> Metadata { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<Dictionary<string, string>> StateUpdates { get; } = new();
}

public class DossierStore
{
    public List<StoredDossier> Dossiers { get; } = new();
    public Dictionary<Guid, StoredDocument> Documents { get; } = new();
}

public static class DossierManagerServer
{
    private static readonly Dictionary<string, Type> EnumFields = new(StringComparer.OrdinalIgnoreCase)
    {
        ["State"] = typeof(DocumentState),
        ["DocumentState"] = typeof(DocumentState),
        ["CalleeAction"] = typeof(ActionType),
    };

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.AddSingleton<DossierStore>();
        var app = builder.Build();
        var store = app.Services.GetRequiredService<DossierStore>();
        var apiKey = app.Configuration["ApiKey"];

        app.Use(async (context, next) =>
        {
            if (apiKey == null || context.Request.Headers["X-API-Key"].ToString() != apiKey)
            {
                Console.WriteLine($"401 {context.Request.Method} {context.Request.Path}: wrong X-API-Key");
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });

        app.MapGet("/api/dossiers/v1/dossier/GetByCaseId", (string caseId) =>
        {
            lock (store)
            {
                var dossier = store.Dossiers.FirstOrDefault(d => d.Fields.GetValueOrDefault("CaseId") == caseId);
                Console.WriteLine($"GetByCaseId '{caseId}': {(dossier == null ? "none" : $"dossier {dossier.Id}")}");
                return dossier == null ? Results.Ok() : Results.Ok(new { id = dossier.Id });
            }
        });

        app.MapPost("/api/dossiermanager/v1/dossier/external", (JsonElement body) =>
        {
            var fields = Flatten(body, "Dossier");
            lock (store)
            {
                var dossier = new StoredDossier { Id = store.Dossiers.Count + 1, Fields = fields };
                store.Dossiers.Add(dossier);
                Console.WriteLine($"Dossier {dossier.Id} created: {Describe(fields)}");
                return Results.Ok(new { dossierId = dossier.Id });
            }
        });

        app.MapPost("/api/dossiermanager/v1/document/external", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var fields = form.Keys.ToDictionary(k => k, k => form[k].ToString(), StringComparer.OrdinalIgnoreCase);
            var file = form.Files["Document.FormFile"];
            Guid? parentId = Guid.TryParse(form["Document.ParentDocumentId"], out var parsed) ? parsed : null;
            lock (store)
            {
                if (!int.TryParse(form["Document.DossierId"], out var dossierId) || store.Dossiers.All(d => d.Id != dossierId)
                    || (parentId != null && !store.Documents.ContainsKey(parentId.Value)))
                {
                    Console.WriteLine($"404 document/external: unknown dossier {form["Document.DossierId"]} or parent {parentId}");
                    return Results.NotFound();
                }
                var document = new StoredDocument
                {
                    Id = Guid.NewGuid(), DossierId = dossierId, ParentDocumentId = parentId,
                    FileName = file?.FileName, Size = file?.Length ?? 0, Fields = fields,
                };
                store.Documents[document.Id] = document;
                Console.WriteLine($"Document {document.Id} created in dossier {dossierId}" +
                    (parentId == null ? "" : $" under parent {parentId}") +
                    $": {document.FileName} ({document.Size} bytes), {Describe(fields)}");
                return Results.Ok(new { documentId = document.Id });
            }
        });

        app.MapPost("/api/dossiermanager/v1/document/file", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var file = form.Files["File"];
            using var content = new MemoryStream();
            await file.CopyToAsync(content);
            lock (store)
            {
                if (!Guid.TryParse(form["DocumentId"], out var documentId) || !store.Documents.TryGetValue(documentId, out var document))
                {
                    Console.WriteLine($"404 document/file: unknown document {form["DocumentId"]}");
                    return Results.NotFound();
                }
                document.Files[form["FileType"]] = content.ToArray();
                Console.WriteLine($"File {form["FileType"]} stored for document {documentId}: {file.FileName} ({content.Length} bytes){ZipEntries(content)}");
                return Results.Ok();
            }
        });

        app.MapPatch("/api/dossiers/v1/document/Metadata", (JsonElement body) =>
            UpdateDocument(store, Flatten(body, "DocumentMetadata"), "Metadata", (document, fields) =>
            {
                foreach (var field in fields)
                {
                    document.Metadata[field.Key] = field.Value;
                }
            }));

        app.MapPatch("/api/dossiers/v1/document/State", (JsonElement body) =>
            UpdateDocument(store, Flatten(body, "Document"), "State", (document, fields) => document.StateUpdates.Add(fields)));

        return app;
    }

    private static IResult UpdateDocument(DossierStore store, Dictionary<string, string> fields, string what,
        Action<StoredDocument, Dictionary<string, string>> update)
    {
        lock (store)
        {
            if (!Guid.TryParse(fields.GetValueOrDefault("DocumentId"), out var documentId) || !store.Documents.TryGetValue(documentId, out var document))
            {
                Console.WriteLine($"404 document/{what}: unknown document {fields.GetValueOrDefault("DocumentId")}");
                return Results.NotFound();
            }
            update(document, fields);
            Console.WriteLine($"{what} stored for document {documentId}: {Describe(fields)}");
            return Results.Ok();
        }
    }

    /// <summary>
    /// Reads the named object of the body, case-insensitively, as text fields; enum numbers are
    /// written as their names.
    /// </summary>
    private static Dictionary<string, string> Flatten(JsonElement body, string name)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var inner = body.EnumerateObject().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
        if (inner.ValueKind != JsonValueKind.Object)
        {
            return fields;
        }
        foreach (var property in inner.EnumerateObject())
        {
            var value = property.Value;
            fields[property.Name] = EnumFields.TryGetValue(property.Name, out var enumType) && value.ValueKind == JsonValueKind.Number
                ? Enum.GetName(enumType, value.GetInt32())
                : value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
        }
        return fields;
    }

    private static string Describe(Dictionary<string, string> fields)
    {
        return string.Join(", ", fields.Select(f => $"{f.Key}={f.Value}"));
    }

    private static string ZipEntries(MemoryStream content)
    {
        try
        {
            using var zip = new ZipArchive(new MemoryStream(content.ToArray()));
            return " [" + string.Join(", ", zip.Entries.Select(e => e.FullName)) + "]";
        }
        catch (InvalidDataException)
        {
            return "";
        }
    }
}
