using System;
using tfbRfidTag = ralrerexRfidTag;

internal partial class Module1
{
    internal static unsafe void RunPresenceCases(tfbRfidTag* tag)
    {
        tfbRfidTag.Presence[] states =
        {
            tfbRfidTag.Presence.Off, tfbRfidTag.Presence.Em,
            tfbRfidTag.Presence.Solid0, tfbRfidTag.Presence.Solid1
        };

        // Reset before the cases so the first case does not inherit earlier tag state.
        ClearTagData(tag);

        foreach (tfbRfidTag.Presence first in states)
        {
            foreach (tfbRfidTag.Presence last in states)
            {
                tfbRfidTag.Presence[] expected = ExpectedPresence(first, last,
                    last == tfbRfidTag.Presence.Em);

                if (expected.Length == 1)
                    RunTwoStateCase(tag, first, last, expected[0]);
                else
                    RunTwoStateCase(tag, first, last, expected[0], expected[1]);
            }
        }

        foreach (tfbRfidTag.Presence first in states)
        {
            foreach (tfbRfidTag.Presence second in states)
            {
                foreach (tfbRfidTag.Presence last in states)
                {
                    tfbRfidTag.Presence[] expected = ExpectedPresence(first, last,
                        second == tfbRfidTag.Presence.Em && last == tfbRfidTag.Presence.Em);

                    if (expected.Length == 1)
                        RunThreeStateCase(tag, first, second, last, expected[0]);
                    else
                        RunThreeStateCase(tag, first, second, last, expected[0], expected[1]);
                }
            }
        }

        foreach (tfbRfidTag.Presence first in states)
        {
            foreach (tfbRfidTag.Presence second in states)
            {
                foreach (tfbRfidTag.Presence third in states)
                {
                    foreach (tfbRfidTag.Presence last in states)
                    {
                        tfbRfidTag.Presence[] expected = ExpectedPresence(first, last,
                            second == tfbRfidTag.Presence.Em && third == tfbRfidTag.Presence.Em &&
                            last == tfbRfidTag.Presence.Em);

                        if (expected.Length == 1)
                            RunFourStateCase(tag, first, second, third, last, expected[0]);
                        else
                            RunFourStateCase(tag, first, second, third, last, expected[0], expected[1]);
                    }
                }
            }
        }

        // Final Off, Off case returns the tag to Off after the sweep.
        RunTwoStateCase(tag, tfbRfidTag.Presence.Off, tfbRfidTag.Presence.Off, tfbRfidTag.Presence.Off);
    }

    /// <summary>
    /// Maps a reading sequence to its expected outcome(s) using only the first and last readings;
    /// restAllEm is whether every reading after the first is Em. Returns one or two states, two
    /// meaning either outcome is accepted.
    /// </summary>
    private static tfbRfidTag.Presence[] ExpectedPresence(tfbRfidTag.Presence first, tfbRfidTag.Presence last,
        bool restAllEm)
    {
        // A first reading of Em or Solid1 counts as seen; Off and Solid0 do not.
        bool firstSeen = first == tfbRfidTag.Presence.Em || first == tfbRfidTag.Presence.Solid1;

        if (!firstSeen)
        {
            bool lastSeen = last == tfbRfidTag.Presence.Em || last == tfbRfidTag.Presence.Solid1;
            return new tfbRfidTag.Presence[] { lastSeen ? tfbRfidTag.Presence.Solid1 : tfbRfidTag.Presence.Off };
        }

        // Once seen, ending on Off or Solid0 always yields Solid0 regardless of the middle
        // readings.
        if (last == tfbRfidTag.Presence.Off || last == tfbRfidTag.Presence.Solid0)
            return new tfbRfidTag.Presence[] { tfbRfidTag.Presence.Solid0 };

        // Em is expected only when the first reading is seen and all later readings stayed Em;
        // e.g. Solid1, Em, Em gives Em.
        if (last == tfbRfidTag.Presence.Em && restAllEm)
            return new tfbRfidTag.Presence[] { tfbRfidTag.Presence.Em };

        // Seen first and Solid1 last, or Em last after a non-Em middle, may settle as Solid0 or
        // Solid1.
        return new tfbRfidTag.Presence[] { tfbRfidTag.Presence.Solid0, tfbRfidTag.Presence.Solid1 };
    }

    internal static unsafe void RunTwoStateCase(ralrerexRfidTag* tag, ralrerexRfidTag.Presence first, ralrerexRfidTag.Presence last, params ralrerexRfidTag.Presence[] expected)
    {
        RunPresenceCase(tag, new[] { first, last }, expected);
    }

    internal static unsafe void RunThreeStateCase(ralrerexRfidTag* tag, ralrerexRfidTag.Presence first, ralrerexRfidTag.Presence second, ralrerexRfidTag.Presence last, params ralrerexRfidTag.Presence[] expected)
    {
        RunPresenceCase(tag, new[] { first, second, last }, expected);
    }

    internal static unsafe void RunFourStateCase(ralrerexRfidTag* tag, ralrerexRfidTag.Presence first, ralrerexRfidTag.Presence second, ralrerexRfidTag.Presence third, ralrerexRfidTag.Presence last, params ralrerexRfidTag.Presence[] expected)
    {
        RunPresenceCase(tag, new[] { first, second, third, last }, expected);
    }

    /// <summary>
    /// Brings the tag to Off and through one update with the first reading; the later readings
    /// arrive before the next update, as the driver's status reports do between two updates. Throws
    /// unless the presence it ends in is one of the expected ones.
    /// </summary>
    private static unsafe void RunPresenceCase(ralrerexRfidTag* tag, ralrerexRfidTag.Presence[] readings, ralrerexRfidTag.Presence[] expected)
    {
        // Two Off readings settle any state to Off.
        for (int i = 0; i < 2; i++)
        {
            SetPresence(tag, ralrerexRfidTag.Presence.Off);
            RefreshPresence(tag);
        }
        for (int i = 0; i < readings.Length; i++)
        {
            SetPresence(tag, readings[i]);
            if (i == 0 || i == readings.Length - 1)
            {
                RefreshPresence(tag);
            }
        }
        if (Array.IndexOf(expected, GetPresence(tag)) < 0)
        {
            throw new InvalidOperationException("presence after " + string.Join(", ", readings) + " is " + GetPresence(tag)
                + ", expected " + string.Join(" or ", expected));
        }
    }
}
