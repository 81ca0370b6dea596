/*
 * Carries free trading limits: what can still be bought or sold, each as a paper quantity and as a
 * money volume, both on own funds and with margin credit. All eight values are plain settable
 * doubles with no checks between them, and any value not set reads as 0.
 */
namespace BraneTro.DataSource
{
    /// <summary>
    /// Количественные ограничения
    /// </summary>
    public class LimitsInfo
    {
        /// <summary>
        /// Свободный лимит на покупку, бумаги
        /// </summary>
        public double BuyPaperQty
        {
            get;
            set;
        }

        /// <summary>
        /// Свободный лимит на покупку, рубли
        /// </summary>
        public double BuyPaperVolume
        {
            get;
            set;
        }

        /// <summary>
        /// Свободный лимит на покупку в маржу, бумаги
        /// </summary>
        public double BuyWithMarginalCreditPaperQty
        {
            get;
            set;
        }

        /// <summary>
        /// Свободный лимит на покупку в маржу, рубли
        /// </summary>
        public double BuyWithMarginalCreditPaperVolume
        {
            get;
            set;
        }

        /// <summary>
        /// Свободный лимит на продажу, бумаги
        /// </summary>
        public double SellPaperQty
        {
            get;
            set;
        }

        /// <summary>
        /// Свободный лимит на продажу, рубли
        /// </summary>
        public double SellPaperVolume
        {
            get;
            set;
        }

        /// <summary>
        /// Свободный лимит на продажу в маржу, бумаги
        /// </summary>
        public double SellWithMarginalCreditPaperQty
        {
            get;
            set;
        }

        /// <summary>
        /// Свободный лимит на продажу в маржу, рубли
        /// </summary>
        public double SellWithMarginalCreditPaperVolume
        {
            get;
            set;
        }
    }
}
