/*
 * Declares an empty manager type whose constructor does nothing and holds no state.
 */
using System.Diagnostics.Contracts;

namespace osu.Managers
{
    class SubmissionManager
    {
        public SubmissionManager()
        {

        }
    }
}
