/*
 * Reads a certificate inventory from the target XML under /ImagePal/Certificates. It flattens the
 * nested location, store and certificate tables into one results table. A certificate with a
 * private key is marked TargetNotGood and clears AllGood. Compare reads only the target stream.
 * TRConfiguration lists the configuration sources with their localized display names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;

using IXVEVO.ImageAssistant.ImagePal.Resources;
using IXVEVO.ImageAssistant.ImagePal.ViewModels;

namespace IXVEVO.ImageAssistant.ImagePal.Common.TR
{
  public class TRCertificates : TRBase
  {
    public const string XPATH = @"/ImagePal/Certificates";

    private const string DEFAULT_DATA_SORT = @"Locations ASC, Store ASC, Name ASC";

    public const string COL_LOCATION = @"Location";
    public const string COL_STORE = @"Store";
    public const string COL_NAME = @"Name";
    public const string COL_ISSUER = @"Issuer";
    public const string COL_THUMBPRINT = @"Thumbprint";
    public const string COL_HASPRIVATEKEY = @"HasPrivateKey";
    public const string COL_COMMENTS = @"Comments";

    public bool AllGood { get; private set; }

    public TRCertificates() : base(null)
    {
    }

    #region TRBase Overriding Virtual Methods

    public override bool Compare(StreamReader xmlTarget, StreamReader xmlReference, out string error, out bool errorInTarget, object param = null, CompareCallbacks callbacks = null)
    {
      Logger.Default.WriteLine("Analyzing certificates information");
      errorInTarget = true;
      // Only the target is read, so errorInTarget stays true. On failure DT becomes null.
      DT = GetCertificatesInfo(xmlTarget, out error);
      return string.IsNullOrEmpty(error);
    }

    public override void GetRecommendations()
    {
      Logger.Default.WriteLine("Setting up recommendations for Certificates");
      base.GetRecommendations();
    }
    #endregion

    #region Private Methods
    private DataTable CreateResultsTable()
    {
      DataColumn[] cols = {  new DataColumn(COL_LOCATION, typeof(string)), new DataColumn(COL_STORE, typeof(string)), new DataColumn(COL_NAME, typeof(string)),
                            new DataColumn(COL_ISSUER, typeof(string)), new DataColumn(COL_THUMBPRINT, typeof(string)), new DataColumn(COL_HASPRIVATEKEY, typeof(string)), 
                            new DataColumn(COL_COMMENTS, typeof(string)) };
      return CreateResultsTable(cols, false, false);
    }

    private DataTable GetCertificatesInfo(StreamReader xml, out string error)
    {
      error = string.Empty;
      DataTable dt = CreateResultsTable();
      // Reset on every load; it turns false once any certificate reports a private key.
      AllGood = true;

      try
      {
        DataSet ds = XmlHelper.LoadConfig(xml, XPATH);
        // Expects table 0 to hold locations, table 1 stores and table 2 certificates. With fewer
        // tables the result is an empty table and no error.
        if (ds != null && ds.Tables != null && ds.Tables.Count > 2)
        {
          int store_id;
          int location_id;
          foreach (DataRow dr in ds.Tables[2].Rows)
          {
            DataRow newRow = dt.NewRow();
            // Store_Id and Location_Id are used directly as row indexes into tables 1 and 0, which
            // relies on each id equalling its row position.
            store_id = (int)dr[@"Store_Id"];
            location_id = (int)ds.Tables[1].Rows[store_id][@"Location_Id"];
            newRow[COL_LOCATION] = ds.Tables[0].Rows[location_id][COL_NAME];
            newRow[COL_STORE] = ds.Tables[1].Rows[store_id][COL_NAME];
            newRow[COL_NAME] = dr[COL_NAME];
            newRow[COL_ISSUER] = dr[COL_ISSUER];
            newRow[COL_THUMBPRINT] = dr[COL_THUMBPRINT];
            newRow[COL_COMMENTS] = string.Empty;

            int hasPrivateKey = 0;
            newRow[COL_HASPRIVATEKEY] = Strings.NO;
            // A non-numeric HasPrivateKey leaves CompareResultType unset and shows NO. Any
            // non-zero number marks the certificate as bad and adds a comment.
            if (int.TryParse(dr[COL_HASPRIVATEKEY].ToString(), out hasPrivateKey))
            {
              newRow[@"CompareResultType"] = CompareResultType.BothSame;
              if (hasPrivateKey != 0)
              {
                newRow[COL_HASPRIVATEKEY] = Strings.YES;
                newRow[@"CompareResultType"] = CompareResultType.TargetNotGood;
                newRow[COL_COMMENTS] = Strings.CERTIFICATE_BAD_AUTHROOT_WITH_PRIVATE_KEY;
                AllGood = false;
              }
            }
            dt.Rows.Add(newRow);
          }
        }
      }
      catch (Exception e)
      {
        error = e.Message;
        return null;
      }
      return dt;
    }

    /// <summary>
    /// Compares the display text, so any value other than the NO string counts as bad.
    /// </summary>
    public bool IsBadCertificate(DataRowView row)
    {
      return (row[COL_HASPRIVATEKEY].ToString() != Strings.NO);
    }
    #endregion

  }

  /// <summary>
  /// Configuration sources with display names. FilePath exists in the enum but has no entry in
  /// Sources.
  /// </summary>
  public class TRConfiguration
  {
    public enum Source
    {
      Browse,
      ThisComputer,
      HPDotCom,
      FilePath,
    }
    public class Info
    {
      public Source Id { get; }
      public string Name { get; }
      public Info(Source id, string name)
      {
        Id = id;
        Name = name;
      }
    }
    /// <summary>
    /// Built once from localized strings and wrapped as read-only, so callers cannot change the
    /// list.
    /// </summary>
    public static readonly IList<Info> Sources = new System.Collections.ObjectModel.ReadOnlyCollection<Info>(
      new List<Info>
      {
        new Info(Source.Browse,         Strings.BROWSE_ELLIPSIS ),
        new Info(Source.ThisComputer,   Strings.CONFIGURATION_SOURCE_THIS_COMPUTER ),
        new Info(Source.HPDotCom,       Strings.CONFIGURATION_SOURCE_FROM_HP )
      });
  }
}
