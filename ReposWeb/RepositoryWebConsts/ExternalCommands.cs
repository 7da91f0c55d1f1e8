/*
 * Two external command codes held as the strings "1" and "2", not as integers.
 */
using System;

namespace RepositoryWebConsts
{
    public static class ExternalCommands
    {
        public const String ec_Search = "1";
        public const String ec_Browse = "2";
    }
}
