/*
 * Pairs a document's local tree node with its server entity, or null when none was fetched.
 */
using IxraRia.Core.Domain.Entities;
using IxraRia.Drive.Application.FileSystem.FileTree;

namespace IxraRia.Drive.Application.Services.Validation;

public record MetaDocument(
    IDocumentNode LocalDocument,
    Document? CloudDocument);
