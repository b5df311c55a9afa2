/*
 * Maps raw command-line arguments to configuration keys under CommandLine. The flags useDomain and
 * noPassword become true values wherever they appear. The other arguments are named url, username
 * and password by position, and any beyond those are numbered by their positional index.
 */
using System;
using System.Collections.Generic;

namespace launch_worker;

public static class CommandLineArgs
{
    private static readonly List<string> _keys = new()
    {
        "url",
        "username",
        "password"
    };


    public static Dictionary<string, string?> GetDictionaryFromArguments(string[] args)
    {
        var ret = new Dictionary<string, string?>();
        var index = 0;
        foreach (var arg in args)
        {
            if (arg.Equals("useDomain", StringComparison.InvariantCultureIgnoreCase))
            {
                ret.Add("CommandLine:UseDomain", bool.TrueString);
                continue;
            }

            if (arg.Equals("noPassword", StringComparison.CurrentCultureIgnoreCase))
            {
                ret.Add("CommandLine:NoPassword", bool.TrueString);
                continue;
            }

            if (index < _keys.Count)
            {
                ret.Add($"CommandLine:{_keys[index]}", arg);
            }
            else
            {
                ret.Add($"CommandLine:{index}", arg);
            }

            index++;
        }

        return ret;
    }
}
