/*
 * Chooses the provider once, from the DataBaseType setting, and with it the connection string. The
 * static helpers Conexion and Parametro build provider-neutral connections and parameters, and
 * DevuelvePrecios also uses them. The instance methods run SQL on the configured database and
 * catch every exception into mensaje instead of throwing. Any value other than "MSSQL", including
 * a missing setting, selects MySQL.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;

/// <summary>
/// Acceso a la base de datos de la tienda (MySQL o MSSQL, según DataBaseType).
/// </summary>
public class clsBaseDatos
{
    /// <summary>
    /// Static initializers run in textual order, so tipo must stay above cxnBD, which reads it.
    /// </summary>
    public static string tipo = ConfigurationManager.AppSettings["DataBaseType"];
    public static string cxnBD = ConfigurationManager.AppSettings[tipo == "MSSQL" ? "connStringMSSQL" : "connStringMySQL"];
    /// <summary>
    /// Holds the last error text. Successful calls do not clear it, so check the return value
    /// before reading it.
    /// </summary>
    public string mensaje = "";

    /// <summary>
    /// Conexión del tipo configurado.
    /// </summary>
    internal static DbConnection Conexion(string conexion)
    {
        if (tipo == "MSSQL")
        {
            return new SqlConnection(conexion);
        }
        return new MySqlConnection(conexion);
    }

    internal static void Parametro(DbCommand cmd, string nombre, object valor)
    {
        DbParameter par = cmd.CreateParameter();
        par.ParameterName = nombre;
        par.Value = valor;
        cmd.Parameters.Add(par);
    }

    /// <summary>
    /// The SQL runs as given, with no parameters. Fill opens and closes its own connection.
    /// </summary>
    public DataTable datatableBD(string sql)
    {
        DataTable dt = new DataTable();
        try
        {
            DbDataAdapter da = tipo == "MSSQL" ? (DbDataAdapter)new SqlDataAdapter(sql, cxnBD) : new MySqlDataAdapter(sql, cxnBD);
            da.Fill(dt);
        }
        catch (Exception ex)
        {
            mensaje = ex.Message;
            // A fresh table keeps any partly filled rows from reaching the caller. An error
            // therefore looks like an empty result unless mensaje is checked.
            dt = new DataTable();
        }
        return dt;
    }

    /// <summary>
    /// Returns the first column of the first row as text. It gives "" both when there are no rows
    /// and when the query fails, and a DBNull value also turns into "".
    /// </summary>
    public string stringValor(string sql)
    {
        DataTable dt = datatableBD(sql);
        if (dt.Rows.Count == 0)
        {
            return "";
        }
        return dt.Rows[0][0].ToString();
    }

    public bool ejecuta(string sql, params object[] valores)
    {
        try
        {
            using (DbConnection cxn = Conexion(cxnBD))
            {
                cxn.Open();
                DbCommand cmd = cxn.CreateCommand();
                cmd.CommandText = sql;
                for (int i = 0; i < valores.Length; i++)
                {
                    Parametro(cmd, "@p" + i, valores[i]);
                }
                cmd.ExecuteNonQuery();
            }
            return true;
        }
        catch (Exception ex)
        {
            mensaje = ex.Message;
            return false;
        }
    }
}
