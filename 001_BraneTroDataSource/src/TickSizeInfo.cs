/*
 * Records the price step and display precision that apply at a given price.
 */
namespace BraneTro.DataSource
{
    public sealed class TickSizeInfo
    {
        /// <summary>
        /// Цена
        /// </summary>
        public double Price
        {
            get;
            set;
        }

        /// <summary>
        /// Значение тика
        /// </summary>
        public double Tick
        {
            get;
            set;
        }

        /// <summary>
        /// Размерность тика, для конвертации в строку
        /// </summary>
        public int Decimals
        {
            get;
            set;
        }

        /// <summary>
        /// Labels Price as LastPrice in the text, e.g. LastPrice:100; Tick:0.5; Decimals:1.
        /// </summary>
        public override string ToString()
        {
            return $"LastPrice:{Price}; Tick:{Tick}; Decimals:{Decimals}";
        }
    }
}
