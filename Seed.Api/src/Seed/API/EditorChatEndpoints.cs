namespace Seed.Api;

/// <summary>
/// The editor chat: a request for a program becomes a file on the shared disk, and a change
/// request rewrites the open file, through the terminal bridge and EditorCodeResponseBuilder.
/// </summary>
internal static class EditorChatEndpoints
{
    public static RouteHandlerBuilder MapEditorChatEndpoints(this IEndpointRouteBuilder app)
    {
        return app.MapPost("/api/editor/chat", async (EditorChatRequest request, SemillaApiOptions options, ISemillaTerminalBridge bridge, CancellationToken cancellationToken) =>
        {
            if (string.IsNullOrWhiteSpace(request.Message))
            {
                return Results.BadRequest("El mensaje no puede estar vacio.");
            }

            var root = options.WorkspaceRoot;
            var question = EditorCodeResponseBuilder.ExtractUserQuestion(request.Message);
            if (EditorCodeResponseBuilder.LooksLikeModificationRequest(question)
                && PathGuard.TryResolveWithinRoot(root, request.OpenFilePath ?? string.Empty, out var openFile)
                && File.Exists(openFile))
            {
                var existingContent = await File.ReadAllTextAsync(openFile, cancellationToken);
                var edit = await bridge.ExecuteChatAsync(EditorCodeResponseBuilder.BuildEditMessage(question, existingContent, Path.GetExtension(openFile)), cancellationToken);
                return edit.IsSuccess && EditorCodeResponseBuilder.TryExtractPrimaryCodeBlock(edit.Response ?? string.Empty, out _, out var editedCode)
                    ? await WriteAsync(options, openFile, editedCode, path => EditorCodeResponseBuilder.BuildUpdateReply(path, EditorCodeResponseBuilder.ExtractExplanationText(edit.Response!)), cancellationToken)
                    : Answer(edit);
            }

            var result = await bridge.ExecuteChatAsync(request.Message, cancellationToken);
            if (!result.IsSuccess || !EditorCodeResponseBuilder.TryExtractPrimaryCodeBlock(result.Response ?? string.Empty, out var language, out var code))
            {
                return Answer(result);
            }

            var explanation = EditorCodeResponseBuilder.ExtractExplanationText(result.Response!);
            var fileName = EditorCodeResponseBuilder.DeriveFileName(question, language);
            // One existing file with the same leading word is the program asked for again: it is
            // updated instead of creating a parallel copy.
            if (EditorCodeResponseBuilder.FindExistingFileByLeadingKeyword(root, fileName) is { } existing
                && PathGuard.TryResolveWithinRoot(root, existing, out var existingFile))
            {
                return await WriteAsync(options, existingFile, code, path => EditorCodeResponseBuilder.BuildUpdateReply(path, explanation), cancellationToken);
            }

            PathGuard.TryResolveWithinRoot(root, EditorCodeResponseBuilder.ResolveNonConflictingRelativePath(root, fileName), out var newFile);
            return await WriteAsync(options, newFile, code, path => EditorCodeResponseBuilder.BuildDeveloperReply(path, explanation, language), cancellationToken);
        });
    }

    /// <summary>
    /// An answer with no code, or a failed bridge call, goes back as it is.
    /// </summary>
    private static IResult Answer(SemillaExecutionResult result)
    {
        return Results.Ok(new EditorChatResponse(result.IsSuccess, result.IsSuccess ? result.Response ?? string.Empty : result.Message, null));
    }

    private static async Task<IResult> WriteAsync(SemillaApiOptions options, string fullPath, string code, Func<string, string> reply, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        await File.WriteAllTextAsync(fullPath, code, FileEditingLimits.Utf8NoBom, cancellationToken);
        var relativePath = FilesystemEndpoints.RelativePath(options, fullPath);
        return Results.Ok(new EditorChatResponse(true, reply(relativePath), relativePath));
    }
}
