/*
 * Holds thirteen decimal closing totals as public fields, each marked with its position 1 to 13 in
 * a trailing comment; the class has no methods and only carries values.
 */
using System.Xml.Serialization;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.FrontEnd.Devices;
using TCPOS.Translation;

namespace FiscalPrinterEpsonFP90III
{
    public class RTFIscalPrinterClosingDataXML7
    {
        /// <summary>
        /// Each field starts at zero, so a total that is never set reads as 0 rather than as
        /// missing.
        /// </summary>
        public decimal Acconti;                     //1
        public decimal Omaggi;                      //2
        public decimal BuoniMonouso;                //3
        public decimal NonRiscossoBeniServizi;      //4
        public decimal NonRiscossoBeni;             //5
        public decimal NonRiscossoServizi;          //6
        public decimal NonRiscossoSegueFattura;     //7 
        public decimal NonRiscossoFattureDirette;   //8
        public decimal NonRiscossoSSN;              //9
        public decimal ScontoPagareGenerici;        //10
        public decimal ScontoPagareMultiuso;        //11
        public decimal ArrotondamentoDown;          //12
        public decimal ArrotondamentoUp;            //13
    }
}
