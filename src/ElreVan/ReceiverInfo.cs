/*
 * Holds a receiver's identifier as a pair of strings and its version number.
 */
namespace ElreVan
{
    using System;

    public class ReceiverInfo
    {
        public Tuple<string, string> ID;

        public int Version;
    }
}
