/*
 * Lists eleven JSON token kinds, plus a None value.
 */
namespace TordaVan.Patch
{
	public enum JsonToken
	{
		None,
		ObjectOpen,
		ObjectClose,
		ArrayOpen,
		ArrayClose,
		Colon,
		Comma,
		String,
		Number,
		True,
		False,
		Null
	}
}
