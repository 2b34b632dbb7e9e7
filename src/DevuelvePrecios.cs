/*
 * Reads an article's price for one unit and, when a volume tier applies, replaces the tax-included
 * price with the lowest tier reached. It then works the pre-tax price back from the article's two
 * tax rates. Results go into the three public fields, which every call resets first. A unit with
 * no price row is reported only through mensaje.
 */
using System;
using System.Data.Common;

namespace PS_ControlPrecios
{
    /// <summary>
    /// Precio de un artículo en una unidad para una cantidad, con la oferta por volumen que alcance.
    /// </summary>
    public class DevuelvePrecios
    {
        /// <summary>
        /// Results of the last DevuelvePrecio call. PrecioAntesDeOferta keeps the unit's
        /// tax-included list price even after a volume tier replaces PrecioConImpuestos.
        /// </summary>
        public decimal PrecioConImpuestos = 0;
        public decimal PrecioSinImpuestos = 0;
        public decimal PrecioAntesDeOferta = 0;

        public void DevuelvePrecio(string conexion, ref string mensaje, string articulo, decimal cantidad, string unidad, int parametro1, int parametro2, bool parametro3, bool parametro4)
        {
            // Resetting first means an early return for a missing price leaves zeros, not the
            // previous article's prices.
            PrecioConImpuestos = 0;
            PrecioSinImpuestos = 0;
            PrecioAntesDeOferta = 0;
            // The provider follows clsBaseDatos.tipo, so the conexion string must suit that
            // provider.
            using (DbConnection cxn = clsBaseDatos.Conexion(conexion))
            {
                cxn.Open();
                DbCommand cmd = cxn.CreateCommand();
                cmd.CommandText = "SELECT PRE_UND, PRE_IVA FROM tblUndCosPreArt WHERE COD1_ART = @articulo AND COD_UND = @unidad";
                clsBaseDatos.Parametro(cmd, "@articulo", articulo);
                clsBaseDatos.Parametro(cmd, "@unidad", unidad);
                using (DbDataReader dr = cmd.ExecuteReader())
                {
                    // No row means no price in this unit. Only mensaje is set here, and it is left
                    // untouched on every other path.
                    if (!dr.Read())
                    {
                        mensaje = "El artículo " + articulo + " no tiene precio en la unidad " + unidad + ".";
                        return;
                    }
                    PrecioSinImpuestos = Convert.ToDecimal(dr["PRE_UND"]);
                    PrecioConImpuestos = Convert.ToDecimal(dr["PRE_IVA"]);
                    PrecioAntesDeOferta = PrecioConImpuestos;
                }

                // This reuses the same command, so @articulo and @unidad are still bound and only
                // @cantidad is added. Every tier with CAN_VOL up to the quantity competes. For
                // example, tiers 1→110 and 5→105 give 110 for a quantity of 1 and 105 for a
                // quantity of 5 or more.
                cmd.CommandText = "SELECT MIN(PRE_IVA) FROM tblPrecVolum WHERE COD1_ART = @articulo AND COD_UND = @unidad AND CAN_VOL <= @cantidad";
                clsBaseDatos.Parametro(cmd, "@cantidad", cantidad);
                object oferta = cmd.ExecuteScalar();
                // MIN over no matching rows yields NULL, read as DBNull, so the list price stays.
                if (oferta != null && oferta != DBNull.Value)
                {
                    // Adds the percentages of the article's two tax codes. COALESCE counts a code
                    // missing from tblImpuestos as 0.
                    cmd.CommandText = "SELECT COALESCE((SELECT POR_IMP FROM tblImpuestos WHERE COD_IMP = a.COD_IMP), 0) + COALESCE((SELECT POR_IMP FROM tblImpuestos WHERE COD_IMP = a.IMP2_ART), 0) FROM tblCatArticulos as a WHERE a.COD1_ART = @articulo";
                    object impuestos = cmd.ExecuteScalar();
                    // With no catalogue row the rate is 0, so the pre-tax price equals the offer.
                    decimal porImpuestos = impuestos == null || impuestos == DBNull.Value ? 0 : Convert.ToDecimal(impuestos);
                    PrecioConImpuestos = Convert.ToDecimal(oferta);
                    // Math.Round on a decimal rounds half to even. Example: 110 with taxes 16 + 0
                    // gives 110 / 1.16 = 94.827…, stored as 94.83.
                    PrecioSinImpuestos = Math.Round(PrecioConImpuestos / (1 + porImpuestos / 100), 2);
                }
            }
        }
    }
}
