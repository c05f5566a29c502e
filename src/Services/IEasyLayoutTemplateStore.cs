using QUALARA.EasyCreator.Domain;

namespace QUALARA.EasyCreator.Services
{
	/// <summary>
	/// Store + lookup for layout templates (<see cref="EasyLayoutTemplate"/>),
	/// reusable structural skeletons that stories can be built from.
	/// </summary>
	public interface IEasyLayoutTemplateStore
	{
		/// <summary>
		/// Every template.
		/// </summary>
		Task<IList<EasyLayoutTemplate>> ListAsync(CancellationToken ct = default);

		/// <summary>
		/// The template with the given key.
		/// </summary>
		Task<EasyLayoutTemplate> GetByKeyAsync(string key, CancellationToken ct = default);

		/// <summary>
		/// Looks up a template by its numeric id instead of its key.
		/// </summary>
		Task<EasyLayoutTemplate> GetByIdAsync(int id, CancellationToken ct = default);

		/// <summary>
		/// Save a template.
		/// </summary>
		Task<EasyLayoutTemplate> SaveAsync(
			string name,
			string description,
			string layoutJson,
			bool hasContent = false,
			CancellationToken ct = default);

		/// <summary>
		/// Remove a template by id.
		/// </summary>
		Task DeleteAsync(int id, CancellationToken ct = default);
	}
}
