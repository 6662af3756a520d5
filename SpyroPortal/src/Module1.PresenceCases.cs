using System;
using tfbRfidTag = ralrerexRfidTag;

internal partial class Module1
{
    internal static unsafe void RunPresenceCases(tfbRfidTag* tag)
    {
        tfbRfidTag.Presence[] states =
        {
            tfbRfidTag.Presence.kPresence_NotPresent, tfbRfidTag.Presence.kPresence_Present,
            tfbRfidTag.Presence.kPresence_RemovePending, tfbRfidTag.Presence.kPresence_AddPending
        };

        // Reset before the cases so the first case does not inherit earlier tag state.
        ClearTagData(tag);

        foreach (tfbRfidTag.Presence first in states)
        {
            foreach (tfbRfidTag.Presence last in states)
            {
                tfbRfidTag.Presence[] expected = ExpectedPresence(first, last,
                    last == tfbRfidTag.Presence.kPresence_Present);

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
                        second == tfbRfidTag.Presence.kPresence_Present &&
                        last == tfbRfidTag.Presence.kPresence_Present);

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
                            second == tfbRfidTag.Presence.kPresence_Present &&
                            third == tfbRfidTag.Presence.kPresence_Present &&
                            last == tfbRfidTag.Presence.kPresence_Present);

                        if (expected.Length == 1)
                            RunFourStateCase(tag, first, second, third, last, expected[0]);
                        else
                            RunFourStateCase(tag, first, second, third, last, expected[0], expected[1]);
                    }
                }
            }
        }

        // Final NotPresent, NotPresent case returns the tag to NotPresent after the sweep.
        RunTwoStateCase(tag, tfbRfidTag.Presence.kPresence_NotPresent, tfbRfidTag.Presence.kPresence_NotPresent,
            tfbRfidTag.Presence.kPresence_NotPresent);
    }

    /// <summary>
    /// Maps a reading sequence to its expected outcome(s) using only the first and last readings;
    /// restAllPresent is whether every reading after the first is Present. Returns one or two
    /// states, two meaning either outcome is accepted.
    /// </summary>
    private static tfbRfidTag.Presence[] ExpectedPresence(tfbRfidTag.Presence first, tfbRfidTag.Presence last,
        bool restAllPresent)
    {
        // A first reading of Present or AddPending counts as seen; NotPresent and RemovePending do
        // not.
        bool firstSeen = first == tfbRfidTag.Presence.kPresence_Present ||
            first == tfbRfidTag.Presence.kPresence_AddPending;

        if (!firstSeen)
        {
            bool lastSeen = last == tfbRfidTag.Presence.kPresence_Present ||
                last == tfbRfidTag.Presence.kPresence_AddPending;
            return new tfbRfidTag.Presence[]
                { lastSeen ? tfbRfidTag.Presence.kPresence_AddPending : tfbRfidTag.Presence.kPresence_NotPresent };
        }

        // Once seen, ending on NotPresent or RemovePending always yields RemovePending regardless of
        // the middle readings.
        if (last == tfbRfidTag.Presence.kPresence_NotPresent ||
            last == tfbRfidTag.Presence.kPresence_RemovePending)
            return new tfbRfidTag.Presence[] { tfbRfidTag.Presence.kPresence_RemovePending };

        // Present is expected only when the first reading is seen and all later readings stayed
        // Present; e.g. AddPending, Present, Present gives Present.
        if (last == tfbRfidTag.Presence.kPresence_Present && restAllPresent)
            return new tfbRfidTag.Presence[] { tfbRfidTag.Presence.kPresence_Present };

        // Seen first and AddPending last, or Present last after a non-Present middle, may settle as
        // RemovePending or AddPending.
        return new tfbRfidTag.Presence[]
            { tfbRfidTag.Presence.kPresence_RemovePending, tfbRfidTag.Presence.kPresence_AddPending };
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
    /// Brings the tag to NotPresent and through one update with the first reading; the later
    /// readings arrive before the next update, as the driver's status reports do between two
    /// updates. Throws unless the presence it ends in is one of the expected ones.
    /// </summary>
    private static unsafe void RunPresenceCase(ralrerexRfidTag* tag, ralrerexRfidTag.Presence[] readings, ralrerexRfidTag.Presence[] expected)
    {
        // Two NotPresent readings settle any state to NotPresent.
        for (int i = 0; i < 2; i++)
        {
            SetPresence(tag, ralrerexRfidTag.Presence.kPresence_NotPresent);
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
