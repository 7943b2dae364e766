/*
 * Holds eight fixed equipment event reports written in SML style, the readable text form of
 * SECS-II messages. SendMessage in Form1 picks one by mode name and sends it as a single field.
 * Each getter returns a verbatim string literal, so the leading line break, the indentation and
 * the // notes inside it are all part of the text that goes out. The CP reports share one layout
 * with a nine-item report body. The FT reports use a three-item body: a host name, a bin list and
 * an index time. Nothing here is parsed or checked in C#, so the list counts must be kept correct
 * by hand.
 */
using System;

namespace Adapter.Test
{
    public static class SampleData
    {
        /// <summary>
        /// Full report with all four sites filled. Each site is a three-item list of two I4 values
        /// and one U1, named in the string only by the VID notes beside it. The body holds three A
        /// items, four site lists, the retest flag and the U4, which makes the nine items that L
        /// [9] declares.
        /// </summary>
        public static string CP1
        {
            get
            {
                // In a verbatim string a doubled quote becomes one quote character, so the tester
                // name goes out as <A "TESTER1">. The top list holds three items: a U4, a U2, and
                // a one-element list that wraps the two-item report made of a U2 and the nine-item
                // body.
                string buffer = @"
                    <L [3]
                        <U4 0>
                        <U2 2000>
                        <L [1]
                            <L [2]
                                <U2 2000>
                                <L [9]
                                    <A ""TESTER1"">                  // VID101
                                    <A ""K614556-18A3"">            // VID102
                                    <A ""20260723 08:40:15"">       // VID103
                                    <L [3]                       // VID104 Site1
                                        <I4 45>
                                        <I4 18>
                                        <U1 1>
                                    >
                                    <L [3]                       // VID105 Site2
                                        <I4 46>
                                        <I4 18>
                                        <U1 1>
                                    >
                                    <L [3]                       // VID106 Site3
                                        <I4 45>
                                        <I4 19>
                                        <U1 1>
                                    >
                                    <L [3]                       // VID107 Site4
                                        <I4 46>
                                        <I4 19>
                                        <U1 1>
                                    >
                                    <A ""N"">                       // VID108 Retest
                                    <U4 0>                        // VID109 Index Time
                                >
                            >
                        >
                    >
                    ";
                // The same literal comes back on every call, and calling ToString on a string
                // returns that same text.
                return buffer;
            }
        }


        /// <summary>
        /// Sparse variant in which only Site3 carries data. Site1, Site2 and Site4 are empty L [0]
        /// lists whose closing &gt; sits on the next line. The body still counts nine items,
        /// because an empty list is one item. The retest flag is Y and the index time is 458
        /// instead of 0.
        /// </summary>
        public static string CP2 
        {
            get
            {
                // The U2 value is 2001 in both places, where CP4 labels them CEID and RPTID. CP1
                // and CP4 use 2000 there, so this sample covers a second value of those fields.
                string buffer = @"
                    <L [3]
                        <U4 0>
                        <U2 2001>
                        <L [1]
                            <L [2]
                                <U2 2001>
                                <L [9]
                                    <A ""TESTER2"">                  // VID101
                                    <A ""TFG168-25H0"">            // VID102
                                    <A ""20260723 08:40:15"">      // VID103
                                    <L [0]                       // VID104 Site1 없음
                                    >
                                    <L [0]                       // VID105 Site2 없음
                                    >
                                    <L [3]                       // VID106 Site3
                                        <I4 6>
                                        <I4 31>
                                        <U1 2>
                                    >
                                    <L [0]                       // VID107 Site4 없음
                                    >
                                    <A ""Y"">                       // VID108 Retest
                                    <U4 458>                      // VID109 Index Time
                                >
                            >
                        >
                    >
                    ";
                return buffer;
            }
        }


        /// <summary>
        /// Two-site variant: Site1 and Site2 are filled, Site3 and Site4 are empty, the retest flag
        /// is N and the index time is 0. Its U2 fields are 2002, the third distinct value among the
        /// CP samples.
        /// </summary>
        public static string CP3
        {
            get
            {
                // Unlike the CP1 and CP2 identifiers, this wafer identifier contains a dot. CP4
                // reuses the same identifier with different X values.
                string buffer = @"
                    <L [3]
                        <U4 0>
                        <U2 2002>
                        <L [1]
                            <L [2]
                                <U2 2002>
                                <L [9]
                                    <A ""TESTER3"">                  // VID101
                                    <A ""CA26582.1DCC01"">         // VID102
                                    <A ""20260723 08:40:15"">      // VID103
                                    <L [3]                       // VID104 Site1
                                        <I4 41>
                                        <I4 125>
                                        <U1 1>
                                    >
                                    <L [3]                       // VID105 Site2
                                        <I4 41>
                                        <I4 122>
                                        <U1 1>
                                    >
                                    <L [0]                       // VID106 Site3 없음
                                    >
                                    <L [0]                       // VID107 Site4 없음
                                    >
                                    <A ""N"">                       // VID108 Retest
                                    <U4 0>                        // VID109 Index Time
                                >
                            >
                        >
                    >
                    ";
                return buffer;
            }
        }



        /// <summary>
        /// Same shape and values as CP3, except for three things: the tester name, the U2 fields
        /// (back to 2000), and the X of both filled sites (44 instead of 41). It is the only CP
        /// sample whose notes name every field, so it is the key for reading the others: DATAID,
        /// CEID and RPTID, then tester, wafer, date and time, four sites each given as X, Y and
        /// bin, then retest and index time.
        /// </summary>
        public static string CP4
        {
            get
            {
                // The notes after each item sit inside the literal, so they are sent as part of
                // the message text and are not stripped by the compiler.
                string buffer = @"
                    <L [3]
                        <U4 0>                 // DATAID
                        <U2 2000>              // CEID
                        <L [1]
                            <L [2]
                                <U2 2000>      // RPTID
                                <L [9]
                                    <A ""TESTER4"">              // VID101 Tester ID
                                    <A ""CA26582.1DCC01"">       // VID102 Wafer ID
                                    <A ""20260723 08:40:15"">    // VID103 DateTime
                                    <L [3]                    // VID104 Site1
                                        <I4 44>                // X
                                        <I4 125>               // Y
                                        <U1 1>                 // Bin
                                    >
                                    <L [3]                    // VID105 Site2
                                        <I4 44>                // X
                                        <I4 122>               // Y
                                        <U1 1>                 // Bin
                                    >
                                    <L [0]                    // VID106 Site3 없음
                                    >
                                    <L [0]                    // VID107 Site4 없음
                                    >
                                    <A ""N"">                    // VID108 Retest 여부
                                    <U4 0>                     // VID109 Index Time
                                >
                            >
                        >
                    >
                    ";
                return buffer;
            }
        }

        /// <summary>
        /// Final-test layout. The report body is L [3], holding a host name, an eight-entry bin
        /// list and an index time of 4190. Seven of the eight I4 entries are 1; the sixth is 0 and
        /// is noted as a blank field.
        /// </summary>
        public static string FT1
        {

            get
            {
                // The header matches CP1 and CP4: U4 0, CEID 2000, and one report with RPTID 2000.
                // Against those two samples, only the report body differs, with three items here
                // against nine there.
                string buffer = @"
                    <L [3]
                        <U4 0>                  // DATAID
                        <U2 2000>               // CEID
                        <L [1]
                            <L [2]
                                <U2 2000>       // RPTID
                                <L [3]
                                    <A ""SAMPLE1"">       // VID101 Host Name
                                    <L [8]             // VID102 Bin Information
                                        <I4 1>
                                        <I4 1>
                                        <I4 1>
                                        <I4 1>
                                        <I4 1>
                                        <I4 0>          // Blank field
                                        <I4 1>
                                        <I4 1>
                                    >
                                    <U4 4190>           // VID103 Index Time
                                >
                            >
                        >
                    >
                    ";

                return buffer;
            }
        }


        /// <summary>
        /// Also eight bin entries, but with values in the thousands, three of them 6180, and two -1
        /// entries, which the signed I4 type allows. The index time is 0, and its note marks it as
        /// not available.
        /// </summary>
        public static string FT2
        {

            get
            {
                // Only the host name, the bin list and the index time carry notes here, so the
                // header fields go out without any.
                string buffer = @"
                    <L [3]
                        <U4 0>
                        <U2 2000>
                        <L [1]
                            <L [2]
                                <U2 2000>
                                <L [3]
                                    <A ""SAMPLE2"">       // VID101 Host Name
                                    <L [8]             // VID102 Bin Information
                                        <I4 6180>
                                        <I4 1>
                                        <I4 1>
                                        <I4 -1>
                                        <I4 6720>
                                        <I4 6180>
                                        <I4 -1>
                                        <I4 6180>
                                    >
                                    <U4 0>              // Index Time N/A
                                >
                            >
                        >
                    >
                    ";

                return buffer;
            }
        }


        /// <summary>
        /// Longer bin list of thirteen entries, all 0 except the fourth, which is 1, so it covers a
        /// list length other than eight. The trailing U4 0 carries no note.
        /// </summary>
        public static string FT3
        {

            get
            {
                // L [13] must equal the number of I4 lines beneath it, so adding or removing an
                // entry means changing that count by hand.
                string buffer = @"
                    <L [3]
                        <U4 0>
                        <U2 2000>
                        <L [1]
                            <L [2]
                                <U2 2000>
                                <L [3]
                                    <A ""SAMPLE3"">       // VID101 Host Name
                                    <L [13]            // VID102 Bin Information
                                        <I4 0>
                                        <I4 0>
                                        <I4 0>
                                        <I4 1>
                                        <I4 0>
                                        <I4 0>
                                        <I4 0>
                                        <I4 0>
                                        <I4 0>
                                        <I4 0>
                                        <I4 0>
                                        <I4 0>
                                        <I4 0>
                                    >
                                    <U4 0>
                                >
                            >
                        >
                    >
                    ";

                return buffer;
            }
        }


        /// <summary>
        /// Widest bin list, declared as L[33]. It starts with a 0, has a pair of 9 entries near the
        /// end and 1 everywhere else, and is followed by an index time of 5750.
        /// </summary>
        public static string FT4
        {

            get
            {
                // This literal writes lists as L[n], with no space before the bracket, and uses
                // two-space indentation, while the other samples write L [n]. Together the samples
                // therefore cover both spellings.
                string buffer = @"
                    <L[3]
                      <U4 0>            // DATAID
                      <U2 2000>         // CEID
                      <L[1]
                        <L[2]
                          <U2 2000>     // RPTID
                          <L[3]
                            <A ""SAMPLE4"">     // Host Name
                            <L[33]
                              <I4 0>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                              <I4 9>
                              <I4 9>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                              <I4 1>
                            >
                            <U4 5750>    // Index Time
                          >
                        >
                      >
                    >
                    ";

                return buffer;
            }
        }



    }
}
