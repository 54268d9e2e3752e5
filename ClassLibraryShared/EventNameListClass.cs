/*
 * Keeps a table of 512 event names indexed by event number, each held in a reusable StringBuilder,
 * and tracks a count of how many slots are in use. Slots are filled in one of three ways: with
 * "UserEvent" plus the index as a default, from a native block of fixed-width ANSI strings, or
 * with generated TTL labels for local sources. A fixed set of named ephys events at 250 and above
 * can be written over any of these. SetEventName raises the count as it writes, while the bulk
 * methods set the count directly. The constructor must create every StringBuilder first, because
 * every method clears and appends to existing slots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace ClassLibraryShared
{
    public class EventNameListClass
    {
        private const string DEFAULT_EVENT_NAME = "UserEvent";

        /// <summary>
        /// Each block is 50 wide: outputs on are 50–99, outputs off 100–149, inputs on 150–199 and
        /// inputs off 200–249, matching the range tests in CreateLocalScriptEvents.
        /// </summary>
        public const int PLX_OUTPUT_ON_EVENTS = 50;
        public const int PLX_OUTPUT_OFF_EVENTS = 100;
        public const int PLX_INPUT_ON_EVENTS = 150;
        public const int PLX_INPUT_OFF_EVENTS = 200;

        public const int MAX_USER_EVENT = 249;

        //The Ephys events start at 250
        public const int EPHYS_EVENT_BASE = 250;
        public const int PLX_EVENT_CONTINUOUS_BASE = 300;

        /// <summary>
        /// These values run from 250 to 262 and are used directly as slot indexes when cast to int.
        /// </summary>
        public enum DefaultEvents
        {
            PRESTIM = EPHYS_EVENT_BASE, 
            STIM_ONSET = EPHYS_EVENT_BASE + 1, 
            ANTIDROMIC_DELAY_ONSET = EPHYS_EVENT_BASE + 2,
            ANTIDROMIC_STIM_ONSET = EPHYS_EVENT_BASE + 3,
            FIRST_STIM_OF_PAIR = EPHYS_EVENT_BASE + 4,
            SECOND_STIM_OF_PAIR = EPHYS_EVENT_BASE + 5,
            STIM_OFFSET = EPHYS_EVENT_BASE + 6,
            DATA_GAP_START = EPHYS_EVENT_BASE + 7,
            DATA_GAP_END = EPHYS_EVENT_BASE + 8,
            DATA_RECONSTRUCTED_START = EPHYS_EVENT_BASE + 9,
            DATA_RECONSTRUCTED_END = EPHYS_EVENT_BASE + 10,
            DATA_GAP_START_ECHELON_SLAVE = EPHYS_EVENT_BASE + 11,
            DATA_GAP_END_ECHELON_SLAVE = EPHYS_EVENT_BASE + 12,
        }

        /// <summary>
        /// AppendDefaultEphysEvents writes every entry here into its slot. Because the field is
        /// static, the dictionary is shared by all instances.
        /// </summary>
        public static Dictionary<DefaultEvents, string> DefaultEventDictionary = new Dictionary<DefaultEvents, string>
        {
            {DefaultEvents.PRESTIM, "PreStim" },
            {DefaultEvents.STIM_ONSET, "StimOnset" },
            {DefaultEvents.ANTIDROMIC_DELAY_ONSET, "AntidromicDelayOnset" },
            {DefaultEvents.ANTIDROMIC_STIM_ONSET, "AntidromicStimOnset" },
            {DefaultEvents.FIRST_STIM_OF_PAIR, "FirstOfPair" },
            {DefaultEvents.SECOND_STIM_OF_PAIR, "SecondOfPair" },
            {DefaultEvents.STIM_OFFSET, "Offset" },
            {DefaultEvents.DATA_GAP_START, "DataGapStart" },
            {DefaultEvents.DATA_GAP_END, "DataGapEnd" },
            {DefaultEvents.DATA_RECONSTRUCTED_START, "ReconstructStart" },
            {DefaultEvents.DATA_RECONSTRUCTED_END, "ReconstructEnd" },
            {DefaultEvents.DATA_GAP_START_ECHELON_SLAVE, "DataGapStartChan17-32" },
            {DefaultEvents.DATA_GAP_END_ECHELON_SLAVE, "DataGapEndChan17-32" },
        };

        /// <summary>
        /// One past the highest slot written by SetEventName; for example, SetEventName(255, ...)
        /// makes it 256.
        /// </summary>
        public int HighestDefinedEventNumber;
        /// <summary>
        /// Indexes passed to SetEventName must be 0–511, or the array access throws
        /// IndexOutOfRangeException.
        /// </summary>
        public StringBuilder[] EventNameArray = new StringBuilder[512];

        //Public methods
        public EventNameListClass ()
        {
            for (int i = 0; i < EventNameArray.Length; ++i)
            {
                // 32 is only the starting capacity; longer names still fit because StringBuilder
                // grows.
                EventNameArray[i] = new StringBuilder(32);
            }
        }
        public void SetDefaultEphysEvents ()
        {
            ClearEventNames();
            // This leaves slot 0 empty rather than "UserEvent0" and raises the count to 1; the
            // ephys names then raise it to 263.
            SetEventName(0, "");
            AppendDefaultEphysEvents();

        }

        public void AppendDefaultEphysEvents()
        {
            foreach (var thisEvent in DefaultEventDictionary)
            {
                SetEventName((int)thisEvent.Key, thisEvent.Value);
            }

        }

        public void SetEventNamesFromByteArray(int numEventsInByteArray, IntPtr concatenatedEventString)
        {
            // Clamps the count so the read loop never indexes past slot 511.
            if (numEventsInByteArray > EventNameArray.Length)
                numEventsInByteArray = EventNameArray.Length;
            
            for (int i = 0; i < numEventsInByteArray; ++i)
            {
                EventNameArray[i].Clear();

                // Names sit at a 32-byte stride, so entry 3 is read at offset 96. Each name is
                // read up to its first null byte, so it needs a terminator within its 32 bytes.
                string thisEventName = Marshal.PtrToStringAnsi(concatenatedEventString + 32 * i);

                // An empty entry falls back to the default name; for example, entry 7 becomes
                // "UserEvent7".
                if (thisEventName.Length > 0)
                {
                    EventNameArray[i].Append(thisEventName);
                }
                else
                {
                    EventNameArray[i].Append(DEFAULT_EVENT_NAME + i.ToString());
                }
            }

            // Slots past the supplied entries are reset so that no names from an earlier load
            // remain.
            for (int i = numEventsInByteArray; i < EventNameArray.Length; ++i)
            {
                EventNameArray[i].Clear();
                EventNameArray[i].Append(DEFAULT_EVENT_NAME + i.ToString());
                
            }

            // This is the entry count, not the last non-empty index: 20 entries give 20 even if
            // the later ones were empty.
            HighestDefinedEventNumber = numEventsInByteArray;
        }

        public void ClearEventNames()
        {
            
            HighestDefinedEventNumber = 0;
            for (int i = 0; i < EventNameArray.Length; ++i)
            {
                EventNameArray[i].Clear();
                EventNameArray[i].Append(DEFAULT_EVENT_NAME + i.ToString());                
            }
        }

        public void SetEventName(int eventNum, string eventName)
        {
            // Only ever raises the count. Rewriting a lower slot leaves it unchanged.
            if (eventNum >= HighestDefinedEventNumber)
            {
                HighestDefinedEventNumber = eventNum + 1;
            }

            EventNameArray[eventNum].Clear();
            EventNameArray[eventNum].Append(eventName);


        }

        public void CreateLocalScriptEvents(LocalOrRemote source, bool useEphys)
        {
            // This is fixed at 250 for every source. With useEphys, SetEventName then raises it to
            // 263.
            HighestDefinedEventNumber = EPHYS_EVENT_BASE;
            for (int i = 0; i < EventNameArray.Length; ++i)
            {
                EventNameArray[i].Clear();
 
                // Only local sources get TTL labels; any other source leaves every slot with its
                // default name.
                if (source == LocalOrRemote.LocalScripted || source == LocalOrRemote.LocalNoScript)
                {
                    
                    // Each continue skips the later tests, so each range needs only an upper
                    // bound. Worked numbers: i=57 gives "TTL_Output_On_8", i=100 gives
                    // "TTL_Output_Off_1" and i=249 gives "TTL_Input_Off_50".
                    if (i >= PLX_OUTPUT_ON_EVENTS)                        
                    {                        
                        if (i < PLX_OUTPUT_OFF_EVENTS)
                        {                            
                            EventNameArray[i].Append("TTL_Output_On_" + (1 + i - PLX_OUTPUT_ON_EVENTS).ToString());
                            continue;
                        }
                        if (i < PLX_INPUT_ON_EVENTS)
                        {                            
                            EventNameArray[i].Append("TTL_Output_Off_" + (1 + i - PLX_OUTPUT_OFF_EVENTS).ToString());
                            continue;
                        }
                        
                      
                        if (i < PLX_INPUT_OFF_EVENTS)
                        {                            
                            EventNameArray[i].Append("TTL_Input_On_" + (1 + i - PLX_INPUT_ON_EVENTS).ToString());
                            continue;
                        }
                        if (i < EPHYS_EVENT_BASE)
                        {                            
                            EventNameArray[i].Append("TTL_Input_Off_" + (1 + i - PLX_INPUT_OFF_EVENTS).ToString());
                            continue;
                        }
                    }
                }
                // Hit this line only for events not covered by the earlier tests
                
                EventNameArray[i].Append(DEFAULT_EVENT_NAME + i.ToString());
            }

            // This overwrites the defaults just written to slots 250–262 with the ephys names.
            if (useEphys)
            {
                AppendDefaultEphysEvents();
            }

            
        }
    }
}
