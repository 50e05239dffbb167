/*
 * Reads a comet's brightness measurements, taken through a series of apertures, from a text file
 * and appends one formatted result line to an output file. The output file defaults to the input
 * file. Main turns the dash options into a table and then takes one of two paths: with -8 it
 * converts lines directly, and otherwise it fits a magnitude curve over a grid of m0 and B values.
 * When the earth and sun distances are not given, berechne_kometenort finds the comet's elements
 * in comets.dat and sends them as one text command through DLLAufruf to a native library. The
 * reply supplies r and delta, which feed the Afρ figure added to the result line.
 */
using System;
using System.IO;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using System.Globalization;
using System.Reflection;
using System.Diagnostics;

namespace kphot {
    /// <summary>
    /// Binds the entry _montenbruck of cometdll.dll. The command and the reply travel in the same
    /// ref string, and rechne treats a nonzero int result as failure and passes it on.
    /// </summary>
    public class DLLAufruf {
        [DllImport("cometdll.dll", EntryPoint = "_montenbruck")]
        public static extern int _montenbruck(ref string text);

    }

    /// <summary>
    /// Holds one position computation. lies_Bahnelemente fills the element fields, the caller sets
    /// the observation time in ys to ss, and rechne then fills r, the RA and Dec fields and delta.
    /// rechne sends whatever the element fields hold, so zeros if lies_Bahnelemente did not succeed
    /// first.
    /// </summary>
    public class berechne_kometenort {
        public int Ty = 0, Tm = 0;
        /// <summary>
        /// Elements are read from the file in the order q, e, i, w, O, but rechne sends them as q,
        /// e, i, O, w.
        /// </summary>
        public double Td = 0, q = 0, e = 0, i = 0, O = 0, w = 0;
        /// <summary>
        /// Observation time as year, month, whole day, hour, minute and second; Main never sets ss,
        /// so it stays 0.
        /// </summary>
        public int ys = 0, ms = 0, ds = 0, hs = 0, Ms = 0, ss = 0;
        public double r = 0;
        /// <summary>
        /// Right ascension as hours, minutes and seconds, and declination as degrees, minutes and
        /// seconds, all taken from the DLL reply.
        /// </summary>
        public int RAh = 0, RAm = 0; public double RAs = 0;
        public int Decd = 0, Decm = 0; public double Decs = 0;
        public double delta = 0;

        /// <summary>
        /// Returns the DLL's code when it is nonzero. Returns 90 if any of reply tokens 7 to 14 is
        /// missing or fails to parse; a short reply throws inside the try, and the same catch maps
        /// it to 90. Otherwise returns 0. Fields parsed before a failing one keep their new values.
        /// </summary>
        public int rechne() {
            int i;
            // new CultureInfo("") gives a writable invariant culture, so numbers are written and
            // read with "." as the decimal point whatever the machine's locale.
            System.Globalization.CultureInfo MyC = new CultureInfo("");
            MyC.NumberFormat.NumberDecimalSeparator = ".";

            // The command is "C" followed by Ty, Tm, Td, the five elements and the observation
            // time, separated by spaces; Ty=2020, Tm=7, Td=3.5 starts it as "C 2020 7 3.5 ".
            string s = "C " + Ty.ToString(MyC) + " " + Tm.ToString(MyC) + " " + Td.ToString(MyC) + " ";
            s += q.ToString(MyC) + " " + e.ToString(MyC) + " " + this.i.ToString(MyC) + " " + O.ToString(MyC) + " " + w.ToString(MyC) + " ";
            s += ys.ToString(MyC) + " " + ms.ToString(MyC) + " " + ds.ToString(MyC) + " " + hs.ToString(MyC) + " "
            + Ms.ToString(MyC) + " " + ss.ToString(MyC);
            // A NUL character closes the command text inside the string handed to the DLL.
            s += " \0";

            // The "200 " prefix and a long run of trailing spaces make up the string passed by
            // ref. The result is then parsed from s as the DLL left it.
            s = "200 " + s + "                                                                                                                                                                ";
            i = DLLAufruf._montenbruck(ref s);

            if (0 != i) return i;

            // RemoveEmptyEntries drops runs of blanks, so token positions count only non-blank
            // words of the reply.
            String[] vector = s.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

            // A failure sets the result to 90 but does not stop the run, so each later field is
            // still attempted.
            try { r = Convert.ToDouble(vector[7], MyC); } catch { i = 90; }
            try { RAh = Convert.ToInt32(vector[8], MyC); } catch { i = 90; }
            try { RAm = Convert.ToInt32(vector[9], MyC); } catch { i = 90; }
            try { RAs = Convert.ToDouble(vector[10], MyC); } catch { i = 90; }
            try { Decd = Convert.ToInt32(vector[11], MyC); } catch { i = 90; }
            try { Decm = Convert.ToInt32(vector[12], MyC); } catch { i = 90; }
            try { Decs = Convert.ToDouble(vector[13], MyC); } catch { i = 90; }
            try { delta = Convert.ToDouble(vector[14], MyC); } catch { i = 90; }

            return i;

        }


        /// <summary>
        /// Scans fname for the line whose parenthesised designation, once trimmed, equals komet
        /// ignoring case, and loads that line's elements. Returns -1 if the file is missing or
        /// cannot be opened, -2 if no line matched and -3 if e exceeds 1.01. Returns the 1-based
        /// line number if a matching line holds a non-number, else 0. Reading goes on after a
        /// match, so a later matching line overwrites the values.
        /// </summary>
        public int lies_Bahnelemente(string komet, string fname) {
            System.Globalization.CultureInfo MyC = new CultureInfo("");
            MyC.NumberFormat.NumberDecimalSeparator = ".";
            StreamReader s = null;
            int i;

            if (!File.Exists(fname)) return -1;

            try {
                s = new StreamReader(fname);
            } catch {
                return -1;
            }

            i = 0;
            bool ok = false;
            // The using block disposes the reader on every exit, including the early returns
            // inside the loop.
            using (s)
            while (!s.EndOfStream) {
                i++;
                String line = s.ReadLine();
                // A line under 45 characters cannot hold the fields read from column 43 on, so it
                // is skipped.
                if (line.Length < 45) continue;
                String content = "";
                bool foundstart = false;
                // Collects the non-space characters after a '(' up to the next ')'; a line without
                // '(' yields an empty string.
                foreach (char c in line) {
                    if ('(' == c) { foundstart = true; continue; }
                    if (')' == c) break;
                    if (foundstart && ' ' != c) content += c.ToString();
                }
                // Trims the text to the form Main builds from its designation. "(C/2020 F3)" gives
                // "C/2020F3", which is longer than 4, so the first two characters go and "2020F3"
                // remains. "(12P)" gives "12P", and dropping the last character leaves "12".
                if (content.Length > 4) content = content.Substring(2, content.Length - 2);
                else if (content.Length > 1) content = content.Substring(0, content.Length - 1);

                // komet is a parameter, so upper-casing it affects only this method.
                content = content.ToUpper(); komet = komet.ToUpper();
                if (content == komet) {
                    // stimmt, die Zeile ist es
                    // Elements start at column 43; shorter designations would shift every field.
                    String matchOut = line.Substring(43, line.Length - 43);
                    String[] vector = matchOut.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Tokens 0 to 2 are the day, month and year of T, and tokens 4 to 8 are q, e,
                    // i, w and O. Any failure returns the current line number.
                    bool isnumber = double.TryParse(vector[0], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out Td);
                    if (!isnumber) return i;
                    isnumber = int.TryParse(vector[1], System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out Tm);
                    if (!isnumber) return i;
                    isnumber = int.TryParse(vector[2], System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out Ty);
                    if (!isnumber) return i;
                    // 3=JD
                    isnumber = double.TryParse(vector[4], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out q);
                    if (!isnumber) return i;
                    isnumber = double.TryParse(vector[5], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out e);
                    if (!isnumber) return i;
                    // this.i is the inclination field; the plain i in this method is the line
                    // counter.
                    isnumber = double.TryParse(vector[6], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out this.i);
                    if (!isnumber) return i;
                    isnumber = double.TryParse(vector[7], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out w);
                    if (!isnumber) return i;
                    isnumber = double.TryParse(vector[8], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out O);
                    if (!isnumber) return i;
                    ok = true;
                }
            }
            if (!ok) return -2;
            if (e > 1.01) return -3;  // no distance calculation for strongly hyperbolic orbits
            // For example, e = 1.005 is sent on as 1.0, while 1.02 has already returned -3.
            if (e > 1.0) e = 1.0; // slightly hyperbolic, treated as parabolic
            return 0;
        }
    }


    class Program {

        /// <summary>
        /// Prints to stderr and ends the process with exit code -1. It never returns, so code after
        /// an error() call runs only when its check passed.
        /// </summary>
        static void error(string s) {
            System.Console.Error.WriteLine("Hmm..." + s + ".");
            Environment.Exit(-1);
        }
        /// <summary>
        /// Prints to stderr and returns, so processing goes on.
        /// </summary>
        static void warn(string s) {
            System.Console.Error.WriteLine("Oh..." + s + ".");
        }
        /// <summary>
        /// Prints the usage text to stderr and exits with -1, so nothing else runs when -h is
        /// given.
        /// </summary>
        static void help() {
            System.Console.Error.WriteLine("Kphot v3.2");
            System.Console.Error.WriteLine("  Usage: kphot [options] [-i input] [-o output]  ");
            System.Console.Error.WriteLine("                                        -o missing: input==output");
            System.Console.Error.WriteLine("  ");
            System.Console.Error.WriteLine("  Options:");
            System.Console.Error.WriteLine("  -n [values] - number of measuring values (Standard: 6)");
            System.Console.Error.WriteLine("  -m [lines]  - number of the line with measuring values (Standard: 8)");
            System.Console.Error.WriteLine("  -D distance of the earth for Afρ (mostly not needed)");
            System.Console.Error.WriteLine("  -R distance of the sun für Afρ (mostly not needed)");
            System.Console.Error.WriteLine("  -T type of instrument (ICQ like)");
            System.Console.Error.WriteLine("  -B observer (ICQ like)");
            System.Console.Error.WriteLine("  -g Guide comets.dat file (with folder)");

            System.Console.Error.WriteLine("");
            System.Console.Error.WriteLine("---------v-- rarely used modi --v---------------");
            System.Console.Error.WriteLine("  -8 working mode infinite aperture (only converting to ICQ)");
            System.Console.Error.WriteLine("  -H German help screen");
            System.Console.Error.WriteLine("");
            System.Console.Error.WriteLine("  ");
            System.Console.Error.WriteLine("  Preset:   -i kp.txt -T " + '"' +
                "MC 30.5T 6" + '"' + " -B XYZ -n 6 -m 8 -g c:\\guide9\\comets.dat");

            Environment.Exit(-1);
        }



        /// <summary>
        /// German usage text with sample -T and -B pairs; it also ends the process with -1.
        /// </summary>
        static void germanhelp() {
            System.Console.Error.WriteLine("  Benutzung: kphot [optionen] [-i input] [-o output]  ");
            System.Console.Error.WriteLine("                                        -o fehlt: input==output");
            System.Console.Error.WriteLine("  ");
            System.Console.Error.WriteLine("  Optional:");
            System.Console.Error.WriteLine("  -n [Werte] - Anzahl Messwerte (Standard: 6)");
            System.Console.Error.WriteLine("  -m [Zeilen] - auszuwertendene MPC-Zeile (Standard: 8)");
            System.Console.Error.WriteLine("  -D Erdentfernung Delta  für Afρ");
            System.Console.Error.WriteLine("  -R Sonneabstrand rH     für Afρ - UTF8 im Editor!)");
            System.Console.Error.WriteLine("  -T Fernrohrtyp  -B Beobachter");
            System.Console.Error.WriteLine("  -B Beobachter");
            System.Console.Error.WriteLine("");
            System.Console.Error.WriteLine("---------v-- wenig benutzte Modi --v---------------");
            System.Console.Error.WriteLine("  -8 Modus infinite Aperture (nur Konvertierung, 1 Zeile erwartet)");
            System.Console.Error.WriteLine("");
            System.Console.Error.WriteLine("Fachgruppenbenutzer: -T | -B");
            System.Console.Error.WriteLine('"' +
                "MC 30.5T 6" + '"' + " | XYZ    (Otto)");
            System.Console.Error.WriteLine('"' +
                "MC 13.0R 6" + '"' + " | ABC02  (Emil)");
            System.Console.Error.WriteLine('"' +
                "MC 40.0T 7" + '"' + " | DEF02  (Hugo)");
            System.Console.Error.WriteLine("  ");
            System.Console.Error.WriteLine("  Voreinstellungen:   -i kp.txt -T " + '"' +
                "MC 30.5T 6" + '"' + " -B XYZ -n 6 -m 8");

            Environment.Exit(-1);
        }


        public static void Main(String[] args) {
            Hashtable option_ht = new Hashtable();  // [key => value]-pair. Hier speichern wir Optionen, etc. pp.

            // Joins the arguments into one string that begins with a space, so every option
            // appears as " -x".
            String myargs = " "; foreach (string arg in args) { myargs += arg + " "; } myargs = " " + myargs.Trim();

            // Splitting on " -" gives one piece per option. The arguments -i a.txt -T "MC 30.5T 6"
            // become " -i a.txt -T MC 30.5T 6", which splits into "i a.txt" and "T MC 30.5T 6". A
            // value containing " -" starts a new piece.
            String[] giveargs = myargs.Split(new string[] { " -" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string arg in giveargs) {
                String key = "";
                String value = "";
                // The key is everything before the first space and the value is the rest; a bare
                // flag such as -8 gets an empty value.
                if (arg.IndexOf(" ") > 0) {
                    key = arg.Substring(0, arg.IndexOf(" "));
                    value = arg.Substring(arg.IndexOf(" ") + 1);
                } else {
                    key = arg;
                }
                // wenn die Option noch nicht da ist, dann in die h'Tabelle füllen
                if (!option_ht.Contains(key)) option_ht.Add(key, value);
            }

            // Invariant culture with "." as the decimal point, used for every number written to
            // the output.
            CultureInfo MyC = new CultureInfo("");
            MyC.NumberFormat.NumberDecimalSeparator = ".";
            String input = "kp.txt"; String output = "";
            bool infinite_aperture_mode = false;
            String idstr = "";  // 14 char ICQ-id
            String idobserver = "";  // observer
            String idtype = "";  // type of instrument
            String observer = "XYZ";
            String instrument_type = "MC 30.5T 6";

            int nr_values = 6;
            // Most important: which line in the observation has the data (-m n): lines to skip before it
            int nr_lines_skipped = 7;

            double delta = 0;
            double r = 0;

            // Each array holds 60 entries, and -n is rejected above 55.
            double[] t = new double[60];  // Apertur [mm]
            double[] m = new double[60];  // Magnitude

            // Start of the m0 search; it is lowered below to the brightest measured magnitude when
            // that is smaller.
            double m0_try = 26.0;
            double B = 2.0;             // start value of B
            double change_m0_by = 0.05; // how fine  is m0 searched?
            double extent_by = 1.05;    // how fine  is B increased so that a larger range is tested?
            double model_deviation = 0.0; // summed deviation of the model
            double fitBest_B = 0;       // B at smallest error

            double m0_best = 0.0;       // m0 at smallest error
            string line = "";

            // Any real mean deviation is smaller than this, so the first tested pair always
            // becomes the best.
            double fitBest_error = 3000000000000000000000000000000000.0;  // smallest error of "fit", initial way to high
            double[] model_m = new double[60];  // magnitude in curve-fit


            StreamReader DIndat = null;
            StreamWriter DOutdat = null;

            string comets_dat = "c:\\guide9\\comets.dat";

            // The help options are checked first and exit, so any other options given with them
            // have no effect.
            if (option_ht.Contains("h")) help();
            if (option_ht.Contains("H")) germanhelp();

            if (option_ht.Contains("i")) input = option_ht["i"].ToString();
            if (option_ht.Contains("o")) output = option_ht["o"].ToString();
            if (option_ht.Contains("8")) infinite_aperture_mode = true;
            if (option_ht.Contains("n")) {
                // Parsed with the current culture; the "." invariant only applies to -D and -R.
                bool result = int.TryParse(option_ht["n"].ToString(), out nr_values);
                if (!result) error("Argument of  -n is not a number");
                if (nr_values > 55) error("to many lines, maximum is 50");
            }
            if (option_ht.Contains("m")) {
                bool result = int.TryParse(option_ht["m"].ToString(), out nr_lines_skipped);
                if (!result) error("Argument of  -m is not a number");
                // -m counts lines from 1, while nr_lines_skipped is the number of lines skipped
                // before the data line, so the default 7 means line 8.
                nr_lines_skipped--;
            }
            if (option_ht.Contains("B")) {
                observer = option_ht["B"].ToString();
            }

            if (option_ht.Contains("T")) {
                instrument_type = option_ht["T"].ToString();
            }

            if (option_ht.Contains("D")) {
                // Checked and parsed with the invariant culture, where "." is the decimal point.
                bool result = Double.TryParse(option_ht["D"].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out delta);
                if (!result) error("Argument of  -D is not a number");
            }

            if (option_ht.Contains("R")) {
                bool result = Double.TryParse(option_ht["R"].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out r);
                if (!result) error("Argument of  -R is not a number");
            }

            if (option_ht.Contains("g")) {
                comets_dat = option_ht["g"].ToString();
            }

            // Input-Datei öffnen
            if (!File.Exists(input)) error("Missing input file. Helpscreen: -h");
            // The whole file is read into memory here, so a failure to open it ends the run before
            // any output is touched.
            try {
                DIndat = new StreamReader(new MemoryStream(File.ReadAllBytes(input)), System.Text.Encoding.Default);  // b/c of Ansi conversion to Windows; read whole, so output may be input
            } catch {
                error("Cannot open input file");
            }

            // Output-Datei öffnen
            if ("" == output) output = input; // output==input? OK (Default)
            // In mode -8, each input line up to the first empty one is rewritten with its own
            // magnitude and "infi" in place of an aperture; no fit or orbit lookup runs.
            if (infinite_aperture_mode) {

                try {
                    DOutdat = new StreamWriter(output, true);  // =="append", can expect NTFS as target
                } catch {
                    error("Cannot open output file");
                }

                while (!DIndat.EndOfStream) {
                    line = DIndat.ReadLine();
                    if (line == null || line == "") break;
                    // Fields are cut at fixed columns up to column 91, so lines under 95
                    // characters stop the run.
                    if (line.Length < 95)
                        error("Line too short: " + line);

                    // Columns 0-25 are copied unchanged, 33-42 become the instrument type and
                    // 75-79 the observer.
                    idstr = line.Substring(0, 26);  // Kennung: wird komplett in DOutdat rübergeschaufelt
                    idtype = line.Substring(33, 10);
                    idobserver = line.Substring(75, 5);

                    idstr += "Z ";
                    // Blanks in the four magnitude columns become zeros, so " 9.5" turns into
                    // "09.5", which is 9.5. AllowDecimalPoint alone rejects a sign.
                    String magnitude_str = line.Substring(28, 4).Replace(' ', '0');
                    double HelligkeitMag_m_V;
                    bool isnumber = Double.TryParse(magnitude_str, NumberStyles.AllowDecimalPoint, MyC, out HelligkeitMag_m_V);
                    if (!isnumber) error("Magnitude is not a number: " + line);

                    String aperture_str = line.Substring(87, 5);
                    double AnzeigeAperture;
                    isnumber = Double.TryParse(aperture_str, NumberStyles.AllowDecimalPoint, MyC, out AnzeigeAperture);
                    if (!isnumber) error("Apertur is not a number: " + line);

                    // The magnitude is written with "00.0", so 9.5 appears as "09.5".
                    DOutdat.WriteLine(idstr + HelligkeitMag_m_V.ToString("00.0", MyC) + " " + idtype + "       infi                     " + idobserver + "             (infinit.Apertur)");
                }

                // The writer is closed here and again at the end of Main; a second Close on a
                // StreamWriter has no further effect.
                DOutdat.Close();

            } else {
                // Zeilen bis zur Messwertzeile überspringen
                for (int i = 0; i < nr_lines_skipped; i++)
                    line = DIndat.ReadLine();
                // With -m 8, seven lines are skipped and the eighth is the data line. If the file
                // is shorter, ReadLine returns null and the check below stops the run.
                line = DIndat.ReadLine();

                // check for sanity
                if (line == null || line == "") error("Empty line");
                if (line.Length < 30) error("Data line too short: " + line);

                // Builds komet from the first 12 columns. It drops a leading C or P, a P in
                // columns 1 to 3, and all spaces and slashes. "C/2020 F3" gives "2020F3" and "12P"
                // gives "12", the same forms lies_Bahnelemente derives from comets.dat.
                String designation = line.Substring(0, 12);  // Kometenbezeichnung
                String komet = "";
                for (int i = 0; i < designation.Length; i++)
                    if (i == 0 && designation.Substring(i, 1).ToUpper() == "C") continue;
                    else if (i == 0 && designation.Substring(i, 1).ToUpper() == "P") continue;
                    else if (i == 1 && designation.Substring(i, 1).ToUpper() == "P") continue;
                    else if (i == 2 && designation.Substring(i, 1).ToUpper() == "P") continue;
                    else if (i == 3 && designation.Substring(i, 1).ToUpper() == "P") continue;
                    else if (designation.Substring(i, 1) == " ") continue;
                    else if (designation.Substring(i, 1) == "/") continue;
                    else komet += designation.Substring(i, 1);
                // An id of one to three characters is right-aligned in three columns, so "12"
                // becomes " 12". Any other id, including an empty one, gets three leading spaces,
                // so "2020F3" becomes "   2020F3".
                if (komet.Length == 1) idstr = "  " + komet;
                else if (komet.Length == 2) idstr = " " + komet;
                else if (komet.Length == 3) idstr = komet;
                else idstr = "   " + komet;

                // Pads the comet id (at least 3 chars) to 11 chars; one over 11 stays as it is.
                idstr = idstr.PadRight(11);
                // Date and time come from fixed columns: day 14-15, month 17-18, year 20-23, hour
                // 25-26, minute 28-29. The characters between them are not checked.
                String year = line.Substring(20, 4);
                String month = line.Substring(17, 2);
                String day = line.Substring(14, 2);
                String hour = line.Substring(25, 2);
                String minute = line.Substring(28, 2);

                int year_nr, month_nr, hour_nr, min_nr;
                double day_nr;

                // Zahlen? Wenn das hinhaut, dann sollte der Rest auch gehen.
                bool isnumber = int.TryParse(year, out year_nr);
                if (!isnumber) error("Year is not a number");
                isnumber = int.TryParse(month, out month_nr);
                if (!isnumber) error("Month is not a number");
                isnumber = double.TryParse(day, out day_nr);
                if (!isnumber) error("Day is not a number");
                isnumber = int.TryParse(hour, out hour_nr);
                if (!isnumber) error("Hour is not a number");
                isnumber = int.TryParse(minute, out min_nr);
                if (!isnumber) error("Minute is not a number");
                // Folds the time into a decimal day: day 14 at 18:36 gives 14 + 0.75 + 0.025 =
                // 14.775.
                day_nr += hour_nr / 24.0 + min_nr / (60 * 24.0);

                // The written day carries the time. The orbit call later passes the whole day,
                // hour and minute separately.
                idstr += year + " " + month + " " + day_nr.ToString("00.00", MyC) + "  ";
                idtype = instrument_type;
                idobserver = observer;
                // Parser auf Zahlenwerte ansetzen
                String[] paras = line.Substring(34, (line.Length - 34)).Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

                // Apertures are fixed by position: 10, 20, ... 60 for the first six values, then
                // 60·(i-4), which is 120, 180 and 240 for the seventh to ninth.
                for (int i = 0; i < nr_values; i++) {
                    if (i < 6) t[i] = 10 * (i + 1);
                    else t[i] = 60 * (i - 4);
                    // paras must hold at least nr_values tokens; a missing one counts as not a number.
                    isnumber = i < paras.Length && double.TryParse(paras[i], System.Globalization.NumberStyles.AllowDecimalPoint, MyC, out m[i]);
                    if (!isnumber) error("Magnitudeis not a number: " + line);
                }
                DIndat.Close();
                try {
                    DOutdat = new StreamWriter(output, true);  // =="append", can expect NTFS as target
                } catch {
                    error("2n outfile cannot be opened");
                }

                // m0 iterativ suchen, Schrittweite 0.05 mag; für jedes m0 wird B variiert
                for (int i = 0; i < nr_values; i++) if (m[i] < m0_try) m0_try = m[i];  // default start value is 26.0; get better.
                // Grid search over 200 values of m0, each 0.05 below the last, so m0 spans 9.95
                // magnitudes down from the start. For each m0, B takes 130 values starting at 2.0,
                // each 5% larger, up to 2·1.05^129 ≈ 1083.
                for (int j = 0; j < 200; j++) {
                    B = 2.0;

                    for (int k = 0; k < 130; k++) {
                        model_deviation = 0.0;
                        for (int i = 0; i < nr_values; i++) {
                            // The model magnitude at aperture t is m0 - 2.5·log10(1 - e^(-t/B)),
                            // which approaches m0 once t is far above B. For t = B = 10, 1 - e^-1
                            // ≈ 0.632, giving m0 + 0.50.
                            model_m[i] = m0_try - 2.5 * Math.Log10(1.0 - Math.Exp(-t[i] / B));
                            // The error sums absolute differences, not squares.
                            model_deviation += Math.Abs(model_m[i] - m[i]);
                        }

                        // große B sollen etwas bestraft werden...Gewichtung!
                        if (B > 60) {
                            // For B over 60 the deviation is scaled by 1 + 5%·(B/60 - 1), so B =
                            // 120 gives ×1.05 and B = 180 gives ×1.10.
                            double wichtung = (B / 60.0) - 1.0;

                            double penalty_percent = 5.00;
                            model_deviation *= (1.0 + (wichtung * penalty_percent / 100.0));
                        }
                        // Strict < keeps the first pair among equal errors, which is the larger m0
                        // and, for that m0, the smaller B.
                        if ((model_deviation / nr_values) < fitBest_error) {
                            fitBest_error = model_deviation / nr_values;
                            fitBest_B = B;
                            m0_best = m0_try;
                            line = "";
                            for (int i = 0; i < nr_values; i++)
                                // Debug-Info, wird nicht ausgegeben
                                line += "Apertur, mth, mmess:" + i + " " + t[i] + " " + model_m[i] + " " + m[i] + "\n";
                        }
                        // After the last pass B holds 2·1.05^130, one step past the last tested
                        // value; the edge test below divides by extent_by to get back to it.
                        B *= extent_by;
                    }
                    m0_try -= change_m0_by;
                }
                String info = "             (calculated)";
                // Distances are looked up only when -D or -R is missing or below 0.01. A found
                // comet plus a successful DLL call replaces both values. Main acts on read status
                // 0, -2 and -3 only, so -1 or a line number leaves the distances as given and Afρ
                // is then skipped.
                if (delta < 0.01 || r < 0.01) {
                    berechne_kometenort DLLlink = new berechne_kometenort();
                    int read_status = DLLlink.lies_Bahnelemente(komet, comets_dat);
                    if (-2 == read_status) warn("Could not find comet in comets.dat, cannot calculate Afp");
                    if (-3 == read_status) warn("Strong hyperbolic orbit, cannot proceed with orbit calculation");

                    if (0 == read_status) {
                        DLLlink.ys = year_nr;
                        DLLlink.ms = month_nr;
                        // The day is truncated to a whole number here because hour and minute go
                        // through hs and Ms.
                        DLLlink.ds = (int)(day_nr);
                        DLLlink.hs = hour_nr;
                        DLLlink.Ms = min_nr;

                        int ret = DLLlink.rechne();
                        if (0 != ret) warn("Unexpected: Could not calculate comet's position. Error-#: " + ret);
                        else { delta = DLLlink.delta; r = DLLlink.r; }
                    }
                }
                if (delta > 0.01 && r > 0.01) {
                    // Afρ for the first three apertures is 4.971E8·r²·Δ/(aperture·10^(0.4·m))
                    // times 0.8911. With r = Δ = 1, m = 10 and aperture 10, this gives 4.971E8/1E5
                    // = 4971, then about 4430.
                    double apt1 = 4.971E8 * r * r * delta / (10.0 * Math.Pow(10.0, 0.4 * m[0]));  // 1 cm
                    double apt2 = 4.971E8 * r * r * delta / (20.0 * Math.Pow(10.0, 0.4 * m[1]));  // 2 cm
                    double apt3 = 0;
                    // apt3 stays 0 when fewer than three values were read.
                    if (nr_values > 2) apt3 = 4.971E8 * r * r * delta / (30.0 * Math.Pow(10.0, 0.4 * m[2]));  // 3 cm
                    double merke = 0.8911;

                    apt1 *= merke; apt2 *= merke; apt3 *= merke;
                    info = " Afp(10,20,30)=" + apt1 + " " + apt2 + " " + apt3;
                    // All three values go to the console; only the first, rounded to a whole
                    // number, reaches the output line through info.
                    Console.WriteLine(info);
                    info = "         Afρ=" + apt1.ToString("0", MyC) + " cm";
                }

                // B am Rand des Suchbereichs: kein Ergebnis
                if (Math.Abs(fitBest_B - (B / extent_by)) < 0.01) {
                    warn("Range of apertures too small, no result for m1." + info);
                    DOutdat.WriteLine(idstr + "Z      " + idtype + "                                " + idobserver + info);
                } else {
                    // Writes m0 with one decimal, so 8.349 appears as "08.3", and writes 2·B/60
                    // with two decimals, so B = 30 appears as "01.00".
                    DOutdat.WriteLine(idstr + "Z " + m0_best.ToString("00.0", MyC) + " " + idtype + "      " + (2.0 * fitBest_B / 60.0).ToString("00.00", MyC) + "                     " + idobserver + info);
                }
            }
            // Closes the writer in either mode; in -8 mode it has already been closed once.
            DOutdat.Close();
        }
    }
}
