/*
 * Reads and creates Account records through direct SQL on one shared UserConnection.
 * GetAccountByInnKpp finds a counterparty by INN and KPP, and on no match CreateAccount inserts
 * one and AddRecordRights writes three SysAccountRight rows for it. GetAccountInfo reads INN and
 * KPP back for a known account id.
 */
using System;
using System.Data;
using BPMSoft.Core;
using BPMSoft.Core.DB;

namespace Talneren.Diadoc;

internal class AccountStorage
{
    private readonly UserConnection _userConnection;

    public AccountStorage(UserConnection userConnection)
    {
        _userConnection = userConnection;
    }

    private readonly Guid AllEmployeesUtit = Guid.Parse("a29a3ba5-4b0d-de11-9a51-005056c00008");
    private readonly Guid RightSource = Guid.Parse("a29a3ba5-4b0d-de11-9a51-005056c00008");

    /// <summary>
    /// Always returns an AccountInfo, even when no Account has this Id; both properties then stay
    /// null. Only the first row of the reader is used.
    /// </summary>
    public AccountInfo GetAccountInfo(Guid accountId)
    {
        AccountInfo result = new AccountInfo();

        Select select = (Select)new Select(_userConnection)
            .From("Account")
            .Column("INN")
            .Column("KPP")
            .Where("Id").IsEqual(Column.Parameter(accountId));

        using (var dbExecutor = _userConnection.EnsureDBConnection()) {
            using (IDataReader dataReader = select.ExecuteReader(dbExecutor))
            {
                if (dataReader.Read())
                {
                    // A NULL INN or KPP leaves the property null.
                    result.Inn = dataReader.IsDBNull(0) ? null : dataReader.GetString(0);
                    result.Kpp = dataReader.IsDBNull(1) ? null : dataReader.GetString(1);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Writes three SysAccountRight rows for the record that differ only in Operation (0, 1, 2);
    /// each gets RightLevel 1 and the same SysAdminUnitId and SourceId. Nothing checks for existing
    /// rows, so a second call adds three more.
    /// </summary>
    public void AddRecordRights(Guid recordId)
    {
        int rightId = new Insert(_userConnection).Into("SysAccountRight")
            .Set("Id", Column.Parameter(Guid.NewGuid()))
            .Set("RecordId", Column.Parameter(recordId))
            .Set("SysAdminUnitId", Column.Parameter(AllEmployeesUtit))
            .Set("Operation", Column.Parameter(0))
            .Set("RightLevel", Column.Parameter(1))
            .Set("SourceId", Column.Parameter(RightSource))
            .Execute();

        rightId = new Insert(_userConnection).Into("SysAccountRight")
            .Set("Id", Column.Parameter(Guid.NewGuid()))
            .Set("RecordId", Column.Parameter(recordId))
            .Set("SysAdminUnitId", Column.Parameter(AllEmployeesUtit))
            .Set("Operation", Column.Parameter(1))
            .Set("RightLevel", Column.Parameter(1))
            .Set("SourceId", Column.Parameter(RightSource))
            .Execute();

        rightId = new Insert(_userConnection).Into("SysAccountRight")
            .Set("Id", Column.Parameter(Guid.NewGuid()))
            .Set("RecordId", Column.Parameter(recordId))
            .Set("SysAdminUnitId", Column.Parameter(AllEmployeesUtit))
            .Set("Operation", Column.Parameter(2))
            .Set("RightLevel", Column.Parameter(1))
            .Set("SourceId", Column.Parameter(RightSource))
            .Execute();
    }

    /// <summary>
    /// Inserts an Account from document.Account under a fresh Id and then writes its rights rows.
    /// Any exception from either step is caught and turned into Guid.Empty, which callers treat as
    /// no account.
    /// </summary>
    public Guid CreateAccount(DocumentInfo document)
    {
        try
        {
            Guid id = Guid.NewGuid();
            new Insert(_userConnection)
                .Into("Account")
                .Set("Id", Column.Parameter(id))
                .Set("Name", Column.Parameter(document.Account.Name))
                .Set("INN", Column.Parameter(document.Account.Inn))
                .Set("KPP", Column.Parameter(document.Account.Kpp))
                .Execute();

            AddRecordRights(id);

            return id;
        }
        catch(Exception)
        {
            return Guid.Empty;
        }
    }

    /// <summary>
    /// Matches on INN and KPP together, so the same INN with another KPP makes a new account. A
    /// null KPP matches an account whose KPP is NULL.
    /// </summary>
    public Guid GetAccountByInnKpp(DocumentInfo document)
    {
        // The lookup key is INN plus a KPP condition chosen below; with several matches
        // ExecuteScalar returns the Id from the first row only.
        Select select = (Select)new Select(_userConnection)
            .From("Account")
            .Column("Id")
            .Where("INN").IsEqual(Column.Parameter(document.Account.Inn));
        // Equality with NULL never holds, so a null KPP is matched by IS NULL.
        select = (Select)(document.Account.Kpp == null ? select.And("KPP").IsNull()
            : select.And("KPP").IsEqual(Column.Parameter(document.Account.Kpp)));
        // Guid.Empty here is taken to mean no matching account.
        Guid accountId = select.ExecuteScalar<Guid>();

        if(accountId == Guid.Empty)
        {
            // The result can still be Guid.Empty if creation failed, and CreateDocument then
            // leaves AccountId unset.
            accountId = CreateAccount(document);
        }

        return accountId;
    }
}
