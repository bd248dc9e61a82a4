/*
 * Grade letters; the numeric order does not follow grade order.
 */
using osu.Constants;

namespace osu.GameplayElements.Scoring
{
	internal enum Rankings
	{
		X = 0,
		S = 1,
		A = 2,
		B = 3,
		C = 4,
		F = 5,
		/// <summary>
		/// D is 6, after F at 5, so comparing numbers does not rank grades.
		/// </summary>
		D = 6,
		XH = 7,
		SH = 8
	};
}
