/*
 * Declares template lookup, either all as a read-only list or one by key, possibly null.
 */
namespace QUALARA.EasyCreator.Services.Templates;

public interface IEasyTemplateProvider
{
    IReadOnlyList<EasyTemplate> GetAll();
    EasyTemplate? Get(string key);
}
