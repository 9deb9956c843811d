/*
 * Three locales numbered implicitly from zero: en 0, es 1, fr 2.
 */
namespace Ellavan.Resources
{
	public enum Locale
	{
		en, es, fr
	}
}
