// Stand-in for SpreadsheetGear: a workbook of one sheet whose EvaluateValue works out TEXT and BETADIST formulas.
// Limits: only these two functions, with number and string arguments; BETADIST (cumulative) hands on to MathNet.Numerics.
using System;
using System.Collections.Generic;
using System.Globalization;
using MathNet.Numerics.Distributions;

namespace SpreadsheetGear
{
    public static class Factory
    {
        public static IWorkbook GetWorkbook() => new Workbook();
    }

    public interface IWorkbook
    {
        IWorksheets Worksheets { get; }
    }

    public interface IWorksheets
    {
        IWorksheet this[int iIndex] { get; }
    }

    public interface IWorksheet
    {
        object EvaluateValue(string sFormula);
    }

    internal class Workbook : IWorkbook, IWorksheets
    {
        private readonly IWorksheet moSheet = new Worksheet();
        public IWorksheets Worksheets => this;
        public IWorksheet this[int iIndex] => iIndex == 0 ? moSheet : throw new ArgumentOutOfRangeException(nameof(iIndex));
    }

    internal class Worksheet : IWorksheet
    {
        private string msFormula;
        private int miPos;

        public object EvaluateValue(string sFormula)
        {
            msFormula = sFormula.TrimStart('=');
            miPos = 0;
            object oValue = Parse();
            Skip();
            if (miPos != msFormula.Length) throw new FormatException("Unexpected text in formula: " + msFormula.Substring(miPos));
            return oValue;
        }

        private void Skip() { while (miPos < msFormula.Length && msFormula[miPos] == ' ') miPos++; }

        private object Parse()
        {
            Skip();
            int iStart = miPos;
            if (miPos < msFormula.Length && msFormula[miPos] == '"')
            {
                int iEnd = msFormula.IndexOf('"', miPos + 1);
                if (iEnd < 0) throw new FormatException("Unclosed string in formula");
                miPos = iEnd + 1;
                // The first quote after the opening one ends the string here, while
                // SpreadsheetGear, like Excel, reads a doubled quote inside a string as one quote
                // character.
                return msFormula.Substring(iStart + 1, iEnd - iStart - 1);
            }
            while (miPos < msFormula.Length && (char.IsLetterOrDigit(msFormula[miPos]) || ".-+".IndexOf(msFormula[miPos]) >= 0)) miPos++;
            string sToken = msFormula.Substring(iStart, miPos - iStart);
            Skip();
            if (miPos >= msFormula.Length || msFormula[miPos] != '(')
                return double.Parse(sToken, NumberStyles.Float, CultureInfo.InvariantCulture);

            List<object> oArgs = new List<object>();
            miPos++;
            Skip();
            while (msFormula[miPos] != ')')
            {
                oArgs.Add(Parse());
                Skip();
                if (msFormula[miPos] == ',') miPos++;
            }
            miPos++;
            return Call(sToken.ToUpperInvariant(), oArgs);
        }

        // Excel's #NUM! error: passed on by any function that is given it.
        private static readonly object NumError = "#NUM!";

        private static double Num(object oValue) => Convert.ToDouble(oValue, CultureInfo.InvariantCulture);

        private static object Call(string sName, List<object> oArgs)
        {
            if (oArgs.Exists(o => ReferenceEquals(o, NumError))) return NumError;
            switch (sName)
            {
                case "TEXT":
                    // The format is read as a .NET format string in the current culture, not as an
                    // Excel number format code as SpreadsheetGear reads it.
                    return Num(oArgs[0]).ToString((string)oArgs[1], CultureInfo.CurrentCulture);
                case "BETADIST":
                    double dX = Num(oArgs[0]), dAlpha = Num(oArgs[1]), dBeta = Num(oArgs[2]);
                    double dLower = oArgs.Count > 3 ? Num(oArgs[3]) : 0, dUpper = oArgs.Count > 4 ? Num(oArgs[4]) : 1;
                    if (dAlpha <= 0 || dBeta <= 0 || dX < dLower || dX > dUpper || dLower == dUpper) return NumError;
                    return Beta.CDF(dAlpha, dBeta, (dX - dLower) / (dUpper - dLower));
                default:
                    throw new NotSupportedException("Function not supported: " + sName);
            }
        }
    }
}
