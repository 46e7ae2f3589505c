/*
 * Provides one shared, stateless instance to stand for no value.
 */
using CSharpFunctionalExtensions;

namespace TelroFen.Lib.Utils
{
    public class ResultEmpty
    {
        public static readonly ResultEmpty Empty = new ();
    }
}
