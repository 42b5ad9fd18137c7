namespace App.DeviceAttestation;

[System.CodeDom.Compiler.GeneratedCode("System.Text.RegularExpressions.Generator", "9.0.12.41916")]
internal sealed class LongTokenRegex : System.Text.RegularExpressions.Regex
{
    private LongTokenRegex()
    {
        pattern = Resources.StringTable.GetText0();
        roptions = System.Text.RegularExpressions.RegexOptions.None;

        System.TimeSpan timeout = RegexConfig.s_defaultTimeout;
        System.Text.RegularExpressions.Regex.ValidateMatchTimeout(timeout);
        internalMatchTimeout = timeout;

        factory = new LongTokenRunnerFactory();
        capsize = 1;
    }

    /// <summary>Provides a parsed form of the regular expression with the configured options.</summary>
    internal static readonly LongTokenRegex Instance = new LongTokenRegex();

    /// <summary>Caches a runner factory for use with the configured options.</summary>
    private sealed class LongTokenRunnerFactory() : global::System.Text.RegularExpressions.RegexRunnerFactory
    {
        protected override global::System.Text.RegularExpressions.RegexRunner CreateInstance() => new LongTokenRunner();

        /// <summary>Provides a <see cref="global::System.Text.RegularExpressions.RegexRunner"/> for the parsed pattern and options.</summary>
        private sealed class LongTokenRunner : global::System.Text.RegularExpressions.RegexRunner
        {
            /// <summary>Scan the <paramref name="inputSpan"/> for matches.</summary>
            protected override void Scan(System.ReadOnlySpan<char> inputSpan)
            {
                if (TryFindNextPossibleStartingPosition(inputSpan) && !TryMatchAtCurrentPosition(inputSpan))
                {
                    runtextpos = inputSpan.Length;
                }
            }

            /// <summary>Try to match the regex from the current position as an anchor.</summary>
            private bool TryFindNextPossibleStartingPosition(System.ReadOnlySpan<char> inputSpan)
            {
                int pos = runtextpos;
                if (pos <= inputSpan.Length - 16 && pos == 0)
                {
                    return true;
                }

                runtextpos = inputSpan.Length;
                return false;
            }

            /// <summary>Search <paramref name="inputSpan"/> for the next match.</summary>
            /// <remarks>
            /// A successful match will updated <see cref="runtextpos"/> to the index at which the match starts.
            /// The <see cref="runtrack"/>/<see cref="runstack"/> will contain any state previously stored that could
            /// be used to search for additional matches.
            /// </remarks>
            private bool TryMatchAtCurrentPosition(System.ReadOnlySpan<char> inputSpan)
            {
                int pos = runtextpos;
                int matchStart = pos;
                char ch;
                System.ReadOnlySpan<char> slice = inputSpan.Slice(pos); // span representing the remainder of the text being searched

                // '\G' anchor: fail if prior character was matched.
                if (pos != 0)
                {
                    return false;
                }

                // A greedy loop: match between 16 and 128 characters of the set.
                int iteration = 0;
                while (iteration < 128 &&
                       (uint)iteration < (uint)slice.Length &&
                       (ch = slice[iteration]) < '{' &&
                       (Resources.StringTable.GetText112()[ch >> 4] & 1 << (ch & 0xF)) != 0)
                {
                    iteration++;
                }

                if (iteration < 16)
                {
                    return false;
                }

                pos += iteration;

                // End of input, optionally preceded by a final newline.
                if (pos < inputSpan.Length - 1 ||
                    (
                        (uint)pos < (uint)inputSpan.Length &&
                        inputSpan[pos] != '\n'
                    )
                )
                {
                    return false;
                }

                runtextpos = pos;
                Capture(0, matchStart, pos);
                return true;
            }
        }
    }
}

[System.CodeDom.Compiler.GeneratedCode("System.Text.RegularExpressions.Generator", "9.0.12.41916")]
internal sealed class HexDigestRegex : System.Text.RegularExpressions.Regex
{
    private HexDigestRegex()
    {
        pattern = Resources.StringTable.GetText1();
        roptions = System.Text.RegularExpressions.RegexOptions.None;

        System.TimeSpan timeout = RegexConfig.s_defaultTimeout;
        System.Text.RegularExpressions.Regex.ValidateMatchTimeout(timeout);
        internalMatchTimeout = timeout;

        factory = new HexDigestRunnerFactory();
        capsize = 1;
    }

    /// <summary>Provides a parsed form of the regular expression with the configured options.</summary>
    internal static readonly HexDigestRegex Instance = new HexDigestRegex();

    /// <summary>Caches a runner factory for use with the configured options.</summary>
    private sealed class HexDigestRunnerFactory() : global::System.Text.RegularExpressions.RegexRunnerFactory
    {
        protected override global::System.Text.RegularExpressions.RegexRunner CreateInstance() => new HexDigestRunner();

        /// <summary>Provides a <see cref="global::System.Text.RegularExpressions.RegexRunner"/> for the parsed pattern and options.</summary>
        private sealed class HexDigestRunner : global::System.Text.RegularExpressions.RegexRunner
        {
            /// <summary>Scan the <paramref name="inputSpan"/> for matches.</summary>
            protected override void Scan(System.ReadOnlySpan<char> inputSpan)
            {
                if (TryFindNextPossibleStartingPosition(inputSpan) && !TryMatchAtCurrentPosition(inputSpan))
                {
                    runtextpos = inputSpan.Length;
                }
            }

            /// <summary>Try to match the regex from the current position as an anchor.</summary>
            private bool TryFindNextPossibleStartingPosition(System.ReadOnlySpan<char> inputSpan)
            {
                int pos = runtextpos;
                if (pos <= inputSpan.Length - 32 && pos == 0)
                {
                    return true;
                }

                runtextpos = inputSpan.Length;
                return false;
            }

            /// <summary>Search <paramref name="inputSpan"/> for the next match.</summary>
            /// <remarks>
            /// A successful match will updated <see cref="runtextpos"/> to the index at which the match starts.
            /// The <see cref="runtrack"/>/<see cref="runstack"/> will contain any state previously stored that could
            /// be used to search for additional matches.
            /// </remarks>
            private bool TryMatchAtCurrentPosition(System.ReadOnlySpan<char> inputSpan)
            {
                int pos = runtextpos;
                int matchStart = pos;
                global::System.ReadOnlySpan<char> slice;

                // Match an anchored sequence of 32 lower-case hex digits at the end of the input.
                slice = inputSpan.Slice(pos); // span representing the remainder of the text being searched

                // '\G' anchor: fail if prior character was matched.
                if (pos != 0)
                {
                    return false;
                }

                if ((uint)slice.Length < 32)
                {
                    return false;
                }

                if (global::System.MemoryExtensions.IndexOfAnyExcept(slice.Slice(0, 32), RegexConfig.s_asciiHexDigitsLower) >= 0)
                {
                    return false;
                }

                // End of input, optionally preceded by a final newline.
                if (33 < slice.Length ||
                    (32 < slice.Length &&
                    slice[32] != '\n'))
                {
                    return false;
                }

                pos += 32;
                runtextpos = pos;
                Capture(0, matchStart, pos);
                return true;
            }
        }
    }
}

[System.CodeDom.Compiler.GeneratedCode("System.Text.RegularExpressions.Generator", "9.0.12.41916")]
internal static class RegexConfig
{
    /// <summary>Timeout to use when an explicit timeout isn't provided.</summary>
    internal static readonly global::System.TimeSpan s_defaultTimeout;

    /// <summary>Whether <see cref="s_defaultTimeout"/> has been set to non-infinite. When false, we can skip timeout checks.</summary>
    internal static readonly bool s_hasTimeout;

    /// <summary>Pre-computed set of lower-case ASCII hex digits.</summary>
    internal static readonly global::System.Buffers.SearchValues<char> s_asciiHexDigitsLower;

    /// <summary>Static constructor that initializes constructs above.</summary>
    static RegexConfig()
    {
        s_defaultTimeout =
            global::System.AppContext.GetData(Resources.StringTable.GetText2()) is global::System.TimeSpan t ?
            t :
            global::System.Text.RegularExpressions.Regex.InfiniteMatchTimeout;
        s_hasTimeout = s_defaultTimeout != global::System.Text.RegularExpressions.Regex.InfiniteMatchTimeout;

        s_asciiHexDigitsLower = global::System.Buffers.SearchValues.Create((global::System.ReadOnlySpan<char>)Resources.StringTable.GetText3());
    }
}
