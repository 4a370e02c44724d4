/*
 * Names five actions that can be recorded against a single file.
 */
namespace TordaVan.Patch.IO
{
	public enum FileAction
	{
		None,
		Create,
		Update,
		Delete,
		Skip
	}
}
