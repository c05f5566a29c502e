/*
 * Declares two-way conversion: export turns a layout template into a package, and import rebuilds
 * a template from a zip stream.
 */
using QUALARA.EasyCreator.Domain;

namespace QUALARA.EasyCreator.Services.Templates;

public interface ITemplatePackageService
{
    Task<TemplatePackage> ExportAsync(EasyLayoutTemplate template, CancellationToken ct = default);
    Task<EasyLayoutTemplate> ImportAsync(Stream zipStream, CancellationToken ct = default);
}
