/*
 * Copies legacy SQL Server inventory tables into the PostgreSQL inventory schema in a fixed order:
 * materials, weighings, suppliers, store locations, goods categories, goods items, material issues
 * and material receipts. Each source row is upserted under its own Id, so a rerun refreshes target
 * rows instead of duplicating them. Reference IDs are loaded into hash sets up front, and a
 * reference that points nowhere is stored as null, usually with an entry in the invalid-key log.
 * Issues run before receipts because receipts reuse the material each issue resolved to, and those
 * two large tables stream and commit in batches of 10,000 rows.
 */
using Npgsql;
using System.Data.SqlClient;
using Dapper;

partial class Program
{
    /// <summary>
    /// Runs all eight sections in sequence on both open connections, and later sections depend on
    /// earlier ones: goods items need the category set, and receipts need the issue-to-material
    /// map. A row with a bad reference is not skipped. The reference is logged through
    /// LogInvalidReferenceAsync and replaced with null, and the row is still written. Sections 1 to
    /// 6 pass no transaction, so each upsert commits on its own. If an exception escapes, rows
    /// already written stay in the target.
    /// </summary>
    static async Task MigrateInventoryAsync(SqlConnection mssqlConnection, NpgsqlConnection pgsqlConnection, StreamWriter invalidFkWriter)
    {
        // Pre-load valid referenced IDs for in-memory existence checks (instead of per-row EXISTS queries)
        var existingContractIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM core.Contract")).ToHashSet();
        // Each set is a snapshot taken before this method writes anything, so an ID inserted later
        // in the method is absent from it. That is why goods categories get their own set after
        // section 5.
        var existingInvestmentIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM core.Investment")).ToHashSet();
        var existingSeasonIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM ref.Season")).ToHashSet();
        var existingExtensionOfficerIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM ref.ExtensionOfficer")).ToHashSet();
        var existingStagingYardIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM logistics.StagingYard")).ToHashSet();
        var existingVehicleIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM logistics.Vehicle")).ToHashSet();
        // These two sets come from the legacy source, not the target. They let the vehicle and
        // contract checks separate an ID that was already dangling in the source, which is nulled
        // silently, from one that exists there but is missing in PostgreSQL, which is logged and
        // nulled.
        var existingHopDongIds = (await mssqlConnection.QueryAsync<int>("SELECT ID FROM tbl_HopDong")).ToHashSet();
        var existingXeIds = (await mssqlConnection.QueryAsync<int>("SELECT ID FROM tbl_XeVanChuyen")).ToHashSet();

        // ------------------------------------------------------------------
        // 1. tbl_DanhMucVatTu -> inventory.Material
        // ------------------------------------------------------------------
        Console.WriteLine("Migrating Inventory Materials...");
        // Dapper's default buffered query loads every material row into memory before the loop
        // starts, so the SQL Server connection is free again before any insert runs.
        var materials = await mssqlConnection.QueryAsync(@"
        SELECT ID, DanhMucDauTuID, Ma, Ten, DonViTinh, HinhThucDauTu, ApDungNhieu, ThuTu, LaiSuat, IsActive, PhanTramGiaVanChuyen, DonGia
        FROM tbl_DanhMucVatTu");

        // Counts every row sent to the upsert, whether it inserted a new Id or updated an existing
        // one.
        int materialsMigrated = 0;
        foreach (var row in materials)
        {
            // On conflict, every mapped column is overwritten and UpdatedAt and UpdatedBy are
            // stamped. CreatedBy keeps the value from the first insert because it is not in the
            // SET list. ApDungNhieu becomes true only when it converts to 1, so null or 2 gives
            // false. A null name becomes a placeholder, for example ID 42 gives 'Material-42', and
            // a null IsActive gives Status 1.
            await pgsqlConnection.ExecuteAsync(@"INSERT INTO inventory.Material
                (Id, LegacyInvestmentTypeId, Code, Name, Unit, InvestmentForm, AllowsMultiple, SortOrder, InterestRate, TransportRatePercent, DefaultUnitPrice, Status, CreatedBy)
              VALUES
                (@Id, @LegacyInvestmentTypeId, @Code, @Name, @Unit, @InvestmentForm, @AllowsMultiple, @SortOrder, @InterestRate, @TransportRatePercent, @DefaultUnitPrice, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                LegacyInvestmentTypeId = EXCLUDED.LegacyInvestmentTypeId,
                Code = EXCLUDED.Code,
                Name = EXCLUDED.Name,
                Unit = EXCLUDED.Unit,
                InvestmentForm = EXCLUDED.InvestmentForm,
                AllowsMultiple = EXCLUDED.AllowsMultiple,
                SortOrder = EXCLUDED.SortOrder,
                InterestRate = EXCLUDED.InterestRate,
                TransportRatePercent = EXCLUDED.TransportRatePercent,
                DefaultUnitPrice = EXCLUDED.DefaultUnitPrice,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';",
                new
                {
                    row.ID,
                    LegacyInvestmentTypeId = ToNullableInt((object)row.DanhMucDauTuID),
                    Code = row.Ma,
                    Name = row.Ten?.ToString() ?? $"Material-{row.ID}",
                    Unit = row.DonViTinh,
                    InvestmentForm = row.HinhThucDauTu,
                    AllowsMultiple = ToNullableInt((object)row.ApDungNhieu) == 1,
                    SortOrder = ToNullableInt((object)row.ThuTu),
                    InterestRate = row.LaiSuat,
                    TransportRatePercent = row.PhanTramGiaVanChuyen,
                    DefaultUnitPrice = row.DonGia,
                    Status = ToNullableInt((object)row.IsActive) ?? 1,
                });
            materialsMigrated++;
        }
        Console.WriteLine($"Migrated {materialsMigrated} inventory materials.");

        // Read back from the target after the upserts, so the result also holds materials left by
        // earlier runs, not only rows seen in this pass. Rows with a null LegacyInvestmentTypeId
        // are filtered out because they cannot serve as lookup keys.
        var materialRows = await pgsqlConnection.QueryAsync<ForeignKeyInfo>(@"
        SELECT Id AS Id, LegacyInvestmentTypeId AS LegacyInvestmentTypeId
        FROM inventory.Material
        WHERE LegacyInvestmentTypeId IS NOT NULL");

        // Maps a legacy LegacyInvestmentTypeId value to the target material Id. Section 7 resolves
        // each issue's VatTuID through this map.
        var mssqlMaterialToPgIdMap = new Dictionary<int, int>();
        foreach (var material in materialRows)
        {
            // When several materials share one legacy value, the first row returned wins. For
            // example, rows (Id 5, legacy 3) then (Id 9, legacy 3) map 3 to 5. The query has no
            // ORDER BY, so the database decides which row comes first.
            if (!mssqlMaterialToPgIdMap.ContainsKey(material.LegacyInvestmentTypeId))
                mssqlMaterialToPgIdMap[material.LegacyInvestmentTypeId] = material.Id;
        }

        // ------------------------------------------------------------------
        // 2. tbl_VatTu -> inventory.MaterialWeighing
        // ------------------------------------------------------------------
        Console.WriteLine("Migrating Material Weighing...");
        // Weighings carry no foreign keys, so no reference checks run in this section.
        var weighings = await mssqlConnection.QueryAsync(@"
        SELECT ID, TenVT, SoXe, NgayCan, GioCan, GioCanRa, DonViTinh, TrongLuongVao, TrongLuongRa, TrongLuongVT
        FROM tbl_VatTu");

        int weighingMigrated = 0;
        foreach (var row in weighings)
        {
            // NetWeight is copied from TrongLuongVT as stored. It is not computed from GrossWeight
            // and TareWeight, so the three values may disagree if the source did. Status is the
            // constant 1 for every row.
            await pgsqlConnection.ExecuteAsync(@"INSERT INTO inventory.MaterialWeighing
                (Id, MaterialName, VehicleNumber, WeighedDate, WeighedInTime, WeighedOutTime, Unit, GrossWeight, TareWeight, NetWeight, Status, CreatedBy)
              VALUES
                (@Id, @MaterialName, @VehicleNumber, @WeighedDate, @WeighedInTime, @WeighedOutTime, @Unit, @GrossWeight, @TareWeight, @NetWeight, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                MaterialName = EXCLUDED.MaterialName,
                VehicleNumber = EXCLUDED.VehicleNumber,
                WeighedDate = EXCLUDED.WeighedDate,
                WeighedInTime = EXCLUDED.WeighedInTime,
                WeighedOutTime = EXCLUDED.WeighedOutTime,
                Unit = EXCLUDED.Unit,
                GrossWeight = EXCLUDED.GrossWeight,
                TareWeight = EXCLUDED.TareWeight,
                NetWeight = EXCLUDED.NetWeight,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';",
                new
                {
                    row.ID,
                    MaterialName = row.TenVT,
                    VehicleNumber = row.SoXe,
                    WeighedDate = row.NgayCan,
                    WeighedInTime = row.GioCan,
                    WeighedOutTime = row.GioCanRa,
                    Unit = row.DonViTinh,
                    GrossWeight = row.TrongLuongVao,
                    TareWeight = row.TrongLuongRa,
                    NetWeight = row.TrongLuongVT,
                    Status = 1,
                });
            weighingMigrated++;
        }
        Console.WriteLine($"Migrated {weighingMigrated} material weighing rows.");

        // ------------------------------------------------------------------
        // 3. tbl_DonViCungUngVatTu -> inventory.Supplier
        // ------------------------------------------------------------------
        Console.WriteLine("Migrating Suppliers...");
        // The supplier rows are buffered like materials and upserted one at a time without a
        // transaction.
        var suppliers = await mssqlConnection.QueryAsync(@"
        SELECT ID, MaNhaCC, Ten, DienThoai, Fax, DiaChi, GhiChu, UuTienTruNo
        FROM tbl_DonViCungUngVatTu");

        int suppliersMigrated = 0;
        foreach (var row in suppliers)
        {
            // UuTienTruNo maps to true only when it converts to 1. Status is fixed at 1 because
            // the source select has no status column. A null Ten yields 'Supplier-{ID}', so Name
            // is never null here.
            await pgsqlConnection.ExecuteAsync(@"INSERT INTO inventory.Supplier
                (Id, Code, Name, Phone, Fax, Address, Description, PriorityDebtDeduction, Status, CreatedBy)
              VALUES
                (@Id, @Code, @Name, @Phone, @Fax, @Address, @Description, @PriorityDebtDeduction, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                Code = EXCLUDED.Code,
                Name = EXCLUDED.Name,
                Phone = EXCLUDED.Phone,
                Fax = EXCLUDED.Fax,
                Address = EXCLUDED.Address,
                Description = EXCLUDED.Description,
                PriorityDebtDeduction = EXCLUDED.PriorityDebtDeduction,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';",
                new
                {
                    row.ID,
                    Code = row.MaNhaCC,
                    Name = row.Ten?.ToString() ?? $"Supplier-{row.ID}",
                    Phone = row.DienThoai,
                    Fax = row.Fax,
                    Address = row.DiaChi,
                    Description = row.GhiChu,
                    PriorityDebtDeduction = ToNullableInt((object)row.UuTienTruNo) == 1,
                    Status = 1,
                });
            suppliersMigrated++;
        }
        // The count includes rows that only updated existing suppliers.
        Console.WriteLine($"Migrated {suppliersMigrated} suppliers.");

        // ------------------------------------------------------------------
        // 4. tbl_NoiTamUngVatTu -> inventory.StoreLocation
        // ------------------------------------------------------------------
        Console.WriteLine("Migrating Store Locations...");
        // Store locations copy just a name and a description.
        var stores = await mssqlConnection.QueryAsync(@"
        SELECT ID, Ten, GhiChu
        FROM tbl_NoiTamUngVatTu");

        int storesMigrated = 0;
        foreach (var row in stores)
        {
            // A null Ten becomes 'StoreLocation-{ID}', for example 'StoreLocation-7', so the
            // target Name is always filled. Status is fixed at 1.
            await pgsqlConnection.ExecuteAsync(@"INSERT INTO inventory.StoreLocation
                (Id, Name, Description, Status, CreatedBy)
              VALUES
                (@Id, @Name, @Description, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                Name = EXCLUDED.Name,
                Description = EXCLUDED.Description,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';",
                new
                {
                    row.ID,
                    Name = row.Ten?.ToString() ?? $"StoreLocation-{row.ID}",
                    Description = row.GhiChu,
                    Status = 1,
                });
            storesMigrated++;
        }
        Console.WriteLine($"Migrated {storesMigrated} store locations.");

        // ------------------------------------------------------------------
        // 5. tbl_PhanLoaiHangHoa -> inventory.GoodsCategory
        // ------------------------------------------------------------------
        Console.WriteLine("Migrating Goods Categories...");
        // Categories must be upserted before goods items, which check their category reference
        // against the set built right after this loop.
        var categories = await mssqlConnection.QueryAsync(@"
        SELECT ID, Ten
        FROM tbl_PhanLoaiHangHoa");

        int categoriesMigrated = 0;
        foreach (var row in categories)
        {
            // A null Ten becomes 'GoodsCategory-{ID}'.
            await pgsqlConnection.ExecuteAsync(@"INSERT INTO inventory.GoodsCategory
                (Id, Name, Status, CreatedBy)
              VALUES
                (@Id, @Name, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                Name = EXCLUDED.Name,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';",
                new
                {
                    row.ID,
                    Name = row.Ten?.ToString() ?? $"GoodsCategory-{row.ID}",
                    Status = 1,
                });
            categoriesMigrated++;
        }
        Console.WriteLine($"Migrated {categoriesMigrated} goods categories.");

        // Loaded only after the category upserts, so categories new in this run pass the check in
        // section 6. Loading it with the sets at the top would wrongly log and null them.
        var existingGoodsCategoryIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM inventory.GoodsCategory")).ToHashSet();

        // ------------------------------------------------------------------
        // 6. tbl_HangHoa -> inventory.GoodsItem
        // ------------------------------------------------------------------
        Console.WriteLine("Migrating Goods Items...");
        // Goods items are buffered. Each item's category reference is checked against the set
        // loaded just above.
        var items = await mssqlConnection.QueryAsync(@"
        SELECT ID, MaHang, TenHang, IsSugar, BaoBiTieuChuan, DoMau
        FROM tbl_HangHoa");

        int itemsMigrated = 0;
        foreach (var row in items)
        {
            // The category reference is taken from the IsSugar column, which also feeds the
            // IsSugar flag below. For example, IsSugar 1 gives GoodsCategoryId 1 and IsSugar true.
            // IsSugar 2 gives GoodsCategoryId 2, if that category exists, and IsSugar false.
            int? goodsCategoryId = ToNullableInt((object)row.IsSugar);

            // Nullable FK -- null is valid. Only clean up references that do not exist in the target database.
            if (goodsCategoryId.HasValue && !existingGoodsCategoryIds.Contains(goodsCategoryId.Value))
            {
                // Records the table, row Id, column, bad value and reason. Casting the dynamic row
                // value to object keeps the call statically bound, so the await returns a normal
                // Task rather than a dynamic result.
                await LogInvalidReferenceAsync(invalidFkWriter, "inventory.GoodsItem", (object)row.ID, "GoodsCategoryId", goodsCategoryId.Value, "Referenced inventory.GoodsCategory does not exist in target");
                // The goods item is still written, only with a null category, so a bad reference
                // never drops a row.
                goodsCategoryId = null;
            }

            // Code comes from MaHang, and Name falls back to 'GoodsItem-{ID}' when TenHang is
            // null.
            await pgsqlConnection.ExecuteAsync(@"INSERT INTO inventory.GoodsItem
                (Id, GoodsCategoryId, Code, Name, IsSugar, StandardPackaging, ColorCode, Status, CreatedBy)
              VALUES
                (@Id, @GoodsCategoryId, @Code, @Name, @IsSugar, @StandardPackaging, @ColorCode, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                GoodsCategoryId = EXCLUDED.GoodsCategoryId,
                Code = EXCLUDED.Code,
                Name = EXCLUDED.Name,
                IsSugar = EXCLUDED.IsSugar,
                StandardPackaging = EXCLUDED.StandardPackaging,
                ColorCode = EXCLUDED.ColorCode,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';",
                new
                {
                    row.ID,
                    GoodsCategoryId = goodsCategoryId,
                    Code = row.MaHang,
                    Name = row.TenHang?.ToString() ?? $"GoodsItem-{row.ID}",
                    IsSugar = ToNullableInt((object)row.IsSugar) == 1,
                    StandardPackaging = row.BaoBiTieuChuan,
                    ColorCode = row.DoMau,
                    Status = 1,
                });
            itemsMigrated++;
        }
        Console.WriteLine($"Migrated {itemsMigrated} goods items.");

        // ------------------------------------------------------------------
        // 7. tbl_XuatVatTu -> inventory.MaterialIssue
        // ------------------------------------------------------------------
        Console.WriteLine("Migrating Material Issues...");
        // An unbuffered synchronous query reads rows one at a time as the loop advances, so the
        // whole table is never in memory. The SQL Server connection stays busy with this reader
        // until the loop ends. ORDER BY ID makes batches follow ascending IDs, so after a failure
        // every committed batch covers lower IDs than the one rolled back.
        var issues = mssqlConnection.Query(@"
        SELECT ID, SoPhieu, NgayLapPhieu, CanBoNongVuID, XeID, SoXeThueNgoai, SoLuongCap, TongTrongLuong, TrongLuongXe, TrongLuong, DonGia, ThanhTien, DonGiaVanChuyen, TienVanChuyen, NgayVao, NgayRa, VatTuID, TrongLuongHoaDon, PhanTramKhauTruTrongLuong, DaCan, VuTrongID, BaiTapKetID, TachTuPhieu, NguoiTach, AddBy, DateAdd, ModifyBy, DateModify, CoTinhCuoc, TrongLuongThucTe, PhanTramGiaVanChuyenMia, GhiChu
        FROM tbl_XuatVatTu
        ORDER BY ID", buffered: false);

        // Track issue ID -> resolved material ID, needed later to build receipt lookups.
        var materialIdByIssueId = new Dictionary<int, int?>();

        // issuesMigrated counts all rows in this section. batchCount counts rows since the last
        // commit and resets to 0 after each one.
        int issuesMigrated = 0;
        int batchCount = 0;
        // The same constant sets the commit size and the progress interval, and the receipt
        // section reuses it.
        const int BatchSize = 10_000;
        // Replaced after every commit, so the variable always holds the open batch that the catch
        // block must dispose.
        var pgTransaction = await pgsqlConnection.BeginTransactionAsync();

        try
        {
            foreach (var row in issues)
            {
                int? extensionOfficerId = ToNullableInt((object)row.CanBoNongVuID);
            
                // Null is allowed. Only a non-null ID missing from ref.ExtensionOfficer is logged
                // and cleared.
                if (extensionOfficerId.HasValue && !existingExtensionOfficerIds.Contains(extensionOfficerId.Value))
                {
                    await LogInvalidReferenceAsync(invalidFkWriter, "inventory.MaterialIssue", (object)row.ID, "ExtensionOfficerId", extensionOfficerId.Value, "Referenced ref.ExtensionOfficer does not exist in target");
                    extensionOfficerId = null;
                }

                int? vehicleId = ToNullableInt((object)row.XeID);
                // Two-step check. An XeID missing from the legacy vehicle table is nulled without
                // a log entry because it already dangled in the source. One present there but
                // absent from logistics.Vehicle is logged and nulled. For example, XeID 7 missing
                // in both is silently nulled, and XeID 8 found only in the source is logged.
                if (vehicleId.HasValue && !existingXeIds.Contains(vehicleId.Value))
                {
                    vehicleId = null;
                }
                else if (vehicleId.HasValue && !existingVehicleIds.Contains(vehicleId.Value))
                {
                    await LogInvalidReferenceAsync(invalidFkWriter, "inventory.MaterialIssue", (object)row.ID, "VehicleId", vehicleId.Value, "Referenced logistics.Vehicle does not exist in target");
                    vehicleId = null;
                }

                // VatTuID is resolved through the map from section 1, keyed by
                // LegacyInvestmentTypeId. The raw value is still stored in LegacyMaterialRefId
                // when no match is found.
                int? legacyMaterialId = ToNullableInt((object)row.VatTuID);
                int? materialId = null;
                if (legacyMaterialId.HasValue)
                {
                    if (mssqlMaterialToPgIdMap.TryGetValue(legacyMaterialId.Value, out var mappedMaterialId))
                    {
                        materialId = mappedMaterialId;
                    }
                    else
                    {
                        // No null assignment follows because materialId starts null and only a map
                        // hit sets it.
                        await LogInvalidReferenceAsync(invalidFkWriter, "inventory.MaterialIssue", (object)row.ID, "MaterialId", legacyMaterialId.Value, "Referenced inventory.Material does not exist for LegacyInvestmentTypeId");
                    }
                }

                int? seasonId = ToNullableInt((object)row.VuTrongID);
                // Same log-and-null rule as the officer check, against ref.Season.
                if (seasonId.HasValue && !existingSeasonIds.Contains(seasonId.Value))
                {
                    await LogInvalidReferenceAsync(invalidFkWriter, "inventory.MaterialIssue", (object)row.ID, "SeasonId", seasonId.Value, "Referenced ref.Season does not exist in target");
                    seasonId = null;
                }

                int? stagingYardId = ToNullableInt((object)row.BaiTapKetID);
                // Same rule against logistics.StagingYard.
                if (stagingYardId.HasValue && !existingStagingYardIds.Contains(stagingYardId.Value))
                {
                    await LogInvalidReferenceAsync(invalidFkWriter, "inventory.MaterialIssue", (object)row.ID, "StagingYardId", stagingYardId.Value, "Referenced logistics.StagingYard does not exist in target");
                    stagingYardId = null;
                }

                // Runs inside the current batch transaction, so the row is not visible to other
                // sessions until that batch commits. SoPhieu converted to int goes to
                // LegacyIssueNo and its string form to Code, so 123 gives Code '123', and null
                // gives null for both. DaCan and CoTinhCuoc become true only when they equal 1.
                // TachTuPhieu is stored without any existence check.
                await pgsqlConnection.ExecuteAsync(@"INSERT INTO inventory.MaterialIssue
                    (Id, Code, LegacyIssueNo, IssueDate, ExtensionOfficerId, VehicleId, ExternalVehicleNumber, RequestedQuantity, GrossWeight, VehicleWeight, NetWeight, UnitPrice, TotalAmount, TransportUnitPrice, TransportAmount, EntryAt, ExitAt, MaterialId, LegacyMaterialRefId, InvoiceWeight, DeductionPercent, IsWeighted, SeasonId, StagingYardId, SplitFromIssueId, SplitBy, AddedBy, AddedAt, ModifiedBy, ModifiedAt, IncludeTransportCost, ActualWeight, CaneTransportRatePercent, Description, Status, CreatedBy)
                  VALUES
                    (@Id, @Code, @LegacyIssueNo, @IssueDate, @ExtensionOfficerId, @VehicleId, @ExternalVehicleNumber, @RequestedQuantity, @GrossWeight, @VehicleWeight, @NetWeight, @UnitPrice, @TotalAmount, @TransportUnitPrice, @TransportAmount, @EntryAt, @ExitAt, @MaterialId, @LegacyMaterialRefId, @InvoiceWeight, @DeductionPercent, @IsWeighted, @SeasonId, @StagingYardId, @SplitFromIssueId, @SplitBy, @AddedBy, @AddedAt, @ModifiedBy, @ModifiedAt, @IncludeTransportCost, @ActualWeight, @CaneTransportRatePercent, @Description, @Status, 'DataMigrator-v1')
                  ON CONFLICT (Id) DO UPDATE SET
                    Code = EXCLUDED.Code,
                    LegacyIssueNo = EXCLUDED.LegacyIssueNo,
                    IssueDate = EXCLUDED.IssueDate,
                    ExtensionOfficerId = EXCLUDED.ExtensionOfficerId,
                    VehicleId = EXCLUDED.VehicleId,
                    ExternalVehicleNumber = EXCLUDED.ExternalVehicleNumber,
                    RequestedQuantity = EXCLUDED.RequestedQuantity,
                    GrossWeight = EXCLUDED.GrossWeight,
                    VehicleWeight = EXCLUDED.VehicleWeight,
                    NetWeight = EXCLUDED.NetWeight,
                    UnitPrice = EXCLUDED.UnitPrice,
                    TotalAmount = EXCLUDED.TotalAmount,
                    TransportUnitPrice = EXCLUDED.TransportUnitPrice,
                    TransportAmount = EXCLUDED.TransportAmount,
                    EntryAt = EXCLUDED.EntryAt,
                    ExitAt = EXCLUDED.ExitAt,
                    MaterialId = EXCLUDED.MaterialId,
                    LegacyMaterialRefId = EXCLUDED.LegacyMaterialRefId,
                    InvoiceWeight = EXCLUDED.InvoiceWeight,
                    DeductionPercent = EXCLUDED.DeductionPercent,
                    IsWeighted = EXCLUDED.IsWeighted,
                    SeasonId = EXCLUDED.SeasonId,
                    StagingYardId = EXCLUDED.StagingYardId,
                    SplitFromIssueId = EXCLUDED.SplitFromIssueId,
                    SplitBy = EXCLUDED.SplitBy,
                    AddedBy = EXCLUDED.AddedBy,
                    AddedAt = EXCLUDED.AddedAt,
                    ModifiedBy = EXCLUDED.ModifiedBy,
                    ModifiedAt = EXCLUDED.ModifiedAt,
                    IncludeTransportCost = EXCLUDED.IncludeTransportCost,
                    ActualWeight = EXCLUDED.ActualWeight,
                    CaneTransportRatePercent = EXCLUDED.CaneTransportRatePercent,
                    Description = EXCLUDED.Description,
                    Status = EXCLUDED.Status,
                    UpdatedAt = NOW(),
                    UpdatedBy = 'DataMigrator-v1';",
                    new
                    {
                        row.ID,
                        Code = ToNullableInt((object)row.SoPhieu)?.ToString(),
                        LegacyIssueNo = ToNullableInt((object)row.SoPhieu),
                        IssueDate = row.NgayLapPhieu,
                        ExtensionOfficerId = extensionOfficerId,
                        VehicleId = vehicleId,
                        ExternalVehicleNumber = row.SoXeThueNgoai,
                        RequestedQuantity = row.SoLuongCap,
                        GrossWeight = row.TongTrongLuong,
                        VehicleWeight = row.TrongLuongXe,
                        NetWeight = row.TrongLuong,
                        UnitPrice = row.DonGia,
                        TotalAmount = row.ThanhTien,
                        TransportUnitPrice = row.DonGiaVanChuyen,
                        TransportAmount = row.TienVanChuyen,
                        EntryAt = row.NgayVao,
                        ExitAt = row.NgayRa,
                        MaterialId = materialId,
                        LegacyMaterialRefId = legacyMaterialId,
                        InvoiceWeight = row.TrongLuongHoaDon,
                        DeductionPercent = row.PhanTramKhauTruTrongLuong,
                        IsWeighted = ToNullableInt((object)row.DaCan) == 1,
                        SeasonId = seasonId,
                        StagingYardId = stagingYardId,
                        SplitFromIssueId = ToNullableInt((object)row.TachTuPhieu),
                        SplitBy = row.NguoiTach,
                        AddedBy = row.AddBy,
                        AddedAt = row.DateAdd,
                        ModifiedBy = row.ModifyBy,
                        ModifiedAt = row.DateModify,
                        IncludeTransportCost = ToNullableInt((object)row.CoTinhCuoc) == 1,
                        ActualWeight = row.TrongLuongThucTe,
                        CaneTransportRatePercent = row.PhanTramGiaVanChuyenMia,
                        Description = row.GhiChu,
                        Status = 1,
                    }, pgTransaction);

                // Records the material this issue resolved to, even when it is null, so receipts
                // can inherit it. The map's keys also act as the set of issues written in this
                // run. A row whose ID converts to null is left out.
                int? issueId = ToNullableInt((object)row.ID);
                if (issueId.HasValue)
                    materialIdByIssueId[issueId.Value] = materialId;

                issuesMigrated++;
                batchCount++;
                // Prints at every 10,000 rows in total. Because batchCount resets at the same
                // counts, the log line and the commit happen together.
                if (issuesMigrated % BatchSize == 0)
                    Console.WriteLine($"  Material issue progress: {issuesMigrated:N0} rows migrated...");

                // For example, 25,000 rows commit here at 10,000 and 20,000, and the last 5,000
                // commit after the loop.
                if (batchCount >= BatchSize)
                {
                    await pgTransaction.CommitAsync();
                    // A connection holds only one transaction at a time, so the committed one is
                    // released before the next begins.
                    await pgTransaction.DisposeAsync();
                    pgTransaction = await pgsqlConnection.BeginTransactionAsync();
                    batchCount = 0;
                }
            }
        }
        catch
        {
            // Disposing the uncommitted transaction rolls back the open batch and frees the
            // connection before the error goes on.
            await pgTransaction.DisposeAsync();
            // Rethrowing keeps the original exception. Batches committed before the failure remain
            // in the target, and a rerun upserts over them.
            throw;
        }
        // Commits the final partial batch. With zero rows, or after an exact multiple of 10,000,
        // this commits an empty transaction.
        await pgTransaction.CommitAsync();
        await pgTransaction.DisposeAsync();
        Console.WriteLine($"Migrated {issuesMigrated} material issues.");

        // pre-load IDs to check for invalid foreign keys before insert
        var migratedMaterialIssueIds = materialIdByIssueId.Keys.ToHashSet();
        // Runs only after the unbuffered issue reader is exhausted, so the SQL Server connection
        // can take a new command. migratedMaterialIssueIds holds only issues handled in section 7
        // of this run.
        var existingXuatVatTuIds = (await mssqlConnection.QueryAsync<int>("SELECT ID FROM tbl_XuatVatTu")).ToHashSet();
        // tbl_DauTu IDs play the same role for InvestmentId that tbl_HopDong IDs play for
        // ContractId.
        var existingDauTuIds = (await mssqlConnection.QueryAsync<int>("SELECT ID FROM tbl_DauTu")).ToHashSet();

        // ------------------------------------------------------------------
        // 8. tbl_NhanVatTu -> inventory.MaterialReceipt
        // ------------------------------------------------------------------
        Console.WriteLine("Migrating Material Receipts...");
        // Streams receipts the same way as issues: unbuffered, in ascending ID order, and
        // committed every 10,000 rows.
        var receipts = mssqlConnection.Query(@"
        SELECT ID, HopDongID, XuatVatTuID, SoLuong, SoLuongThuc, DonGia, SoTien, LaiSuat, NgayTinhLai, Dot, VuTrongID, NgayNhan, CreateBy, ModifyBy, DateModify, GhiChu, BaiTapKetID, DonGiaVanChuyen, TienVanChuyen, CanBoNongVuID, DaChuyenDauTu, NguoiChuyen, NgayChuyen, ChuyenNo, NguoiChuyenNo, NgayChuyenNo, NguoiNhanBanDau, DauTuID
        FROM tbl_NhanVatTu
        ORDER BY ID", buffered: false);

        int receiptsMigrated = 0;
        // Reuses the counter and the transaction variable from the issue section, whose last
        // transaction is already committed and disposed.
        batchCount = 0;
        pgTransaction = await pgsqlConnection.BeginTransactionAsync();

        try
        {
            foreach (var row in receipts)
            {
                int? contractId = ToNullableInt((object)row.HopDongID);
                // An ID absent from the legacy contract table is nulled silently. One present
                // there but missing from core.Contract is logged and nulled.
                if (contractId.HasValue && !existingHopDongIds.Contains(contractId.Value))
                {
                    contractId = null;
                }
                else if (contractId.HasValue && !existingContractIds.Contains(contractId.Value))
                {
                    await LogInvalidReferenceAsync(invalidFkWriter, "inventory.MaterialReceipt", (object)row.ID, "ContractId", contractId.Value, "Referenced core.Contract does not exist in target");
                    contractId = null;
                }

                int? materialIssueId = ToNullableInt((object)row.XuatVatTuID);
                // An issue ID missing from tbl_XuatVatTu is nulled without logging. One present in
                // the source but not among the issues written in section 7 is logged and nulled.
                if (materialIssueId.HasValue && !existingXuatVatTuIds.Contains(materialIssueId.Value))
                {
                    materialIssueId = null;
                }
                else if (materialIssueId.HasValue && !migratedMaterialIssueIds.Contains(materialIssueId.Value))
                {
                    await LogInvalidReferenceAsync(invalidFkWriter, "inventory.MaterialReceipt", (object)row.ID, "MaterialIssueId", materialIssueId.Value, "Referenced inventory.MaterialIssue does not exist in target");
                    materialIssueId = null;
                }

                // The receipt inherits the material its issue resolved to in section 7. When there
                // is no issue, or the issue's material did not resolve, MaterialId stays null.
                int? materialId = null;
                if (materialIssueId.HasValue && materialIdByIssueId.TryGetValue(materialIssueId.Value, out var issueMaterialId))
                    materialId = issueMaterialId;

                int? seasonId = ToNullableInt((object)row.VuTrongID);
                // Same season check as in section 7, logged under inventory.MaterialReceipt.
                if (seasonId.HasValue && !existingSeasonIds.Contains(seasonId.Value))
                {
                    await LogInvalidReferenceAsync(invalidFkWriter, "inventory.MaterialReceipt", (object)row.ID, "SeasonId", seasonId.Value, "Referenced ref.Season does not exist in target");
                    seasonId = null;
                }

                int? stagingYardId = ToNullableInt((object)row.BaiTapKetID);
                // Same staging-yard check as in section 7.
                if (stagingYardId.HasValue && !existingStagingYardIds.Contains(stagingYardId.Value))
                {
                    await LogInvalidReferenceAsync(invalidFkWriter, "inventory.MaterialReceipt", (object)row.ID, "StagingYardId", stagingYardId.Value, "Referenced logistics.StagingYard does not exist in target");
                    stagingYardId = null;
                }

                int? extensionOfficerId = ToNullableInt((object)row.CanBoNongVuID);
                // Same extension-officer check as in section 7.
                if (extensionOfficerId.HasValue && !existingExtensionOfficerIds.Contains(extensionOfficerId.Value))
                {
                    await LogInvalidReferenceAsync(invalidFkWriter, "inventory.MaterialReceipt", (object)row.ID, "ExtensionOfficerId", extensionOfficerId.Value, "Referenced ref.ExtensionOfficer does not exist in target");
                    extensionOfficerId = null;
                }

                int? investmentId = ToNullableInt((object)row.DauTuID);
                // Two-step check like contracts. An ID missing from the legacy tbl_DauTu is nulled
                // silently. One present there but absent from core.Investment is logged and
                // nulled.
                if (investmentId.HasValue && !existingDauTuIds.Contains(investmentId.Value))
                {
                    investmentId = null;
                }
                else if (investmentId.HasValue && !existingInvestmentIds.Contains(investmentId.Value))
                {
                    await LogInvalidReferenceAsync(invalidFkWriter, "inventory.MaterialReceipt", (object)row.ID, "InvestmentId", investmentId.Value, "Referenced core.Investment does not exist in target");
                    investmentId = null;
                }

                // LegacyIssueId keeps the raw XuatVatTuID even when MaterialIssueId was nulled
                // above. For example, a dangling issue 55 gives MaterialIssueId null and
                // LegacyIssueId 55. Dot, CreateBy and ModifyBy go through ToNullableInt, and
                // DaChuyenDauTu and ChuyenNo become true only when they equal 1.
                await pgsqlConnection.ExecuteAsync(@"INSERT INTO inventory.MaterialReceipt
                    (Id, ContractId, MaterialIssueId, MaterialId, ReceiptDate, Quantity, ActualQuantity, UnitPrice, TotalAmount, InterestRate, InterestStartDate, InstallmentNo, SeasonId, Description, StagingYardId, TransportUnitPrice, TransportAmount, ExtensionOfficerId, IsTransferredToInvestment, TransferUserName, TransferredAt, IsDebtTransferred, DebtTransferUserName, DebtTransferredAt, OriginalReceiverName, InvestmentId, CreatedByUserId, ModifiedByUserId, ModifiedAt, LegacyIssueId, Status, CreatedBy)
                  VALUES
                    (@Id, @ContractId, @MaterialIssueId, @MaterialId, @ReceiptDate, @Quantity, @ActualQuantity, @UnitPrice, @TotalAmount, @InterestRate, @InterestStartDate, @InstallmentNo, @SeasonId, @Description, @StagingYardId, @TransportUnitPrice, @TransportAmount, @ExtensionOfficerId, @IsTransferredToInvestment, @TransferUserName, @TransferredAt, @IsDebtTransferred, @DebtTransferUserName, @DebtTransferredAt, @OriginalReceiverName, @InvestmentId, @CreatedByUserId, @ModifiedByUserId, @ModifiedAt, @LegacyIssueId, @Status, 'DataMigrator-v1')
                  ON CONFLICT (Id) DO UPDATE SET
                    ContractId = EXCLUDED.ContractId,
                    MaterialIssueId = EXCLUDED.MaterialIssueId,
                    MaterialId = EXCLUDED.MaterialId,
                    ReceiptDate = EXCLUDED.ReceiptDate,
                    Quantity = EXCLUDED.Quantity,
                    ActualQuantity = EXCLUDED.ActualQuantity,
                    UnitPrice = EXCLUDED.UnitPrice,
                    TotalAmount = EXCLUDED.TotalAmount,
                    InterestRate = EXCLUDED.InterestRate,
                    InterestStartDate = EXCLUDED.InterestStartDate,
                    InstallmentNo = EXCLUDED.InstallmentNo,
                    SeasonId = EXCLUDED.SeasonId,
                    Description = EXCLUDED.Description,
                    StagingYardId = EXCLUDED.StagingYardId,
                    TransportUnitPrice = EXCLUDED.TransportUnitPrice,
                    TransportAmount = EXCLUDED.TransportAmount,
                    ExtensionOfficerId = EXCLUDED.ExtensionOfficerId,
                    IsTransferredToInvestment = EXCLUDED.IsTransferredToInvestment,
                    TransferUserName = EXCLUDED.TransferUserName,
                    TransferredAt = EXCLUDED.TransferredAt,
                    IsDebtTransferred = EXCLUDED.IsDebtTransferred,
                    DebtTransferUserName = EXCLUDED.DebtTransferUserName,
                    DebtTransferredAt = EXCLUDED.DebtTransferredAt,
                    OriginalReceiverName = EXCLUDED.OriginalReceiverName,
                    InvestmentId = EXCLUDED.InvestmentId,
                    CreatedByUserId = EXCLUDED.CreatedByUserId,
                    ModifiedByUserId = EXCLUDED.ModifiedByUserId,
                    ModifiedAt = EXCLUDED.ModifiedAt,
                    LegacyIssueId = EXCLUDED.LegacyIssueId,
                    Status = EXCLUDED.Status,
                    UpdatedAt = NOW(),
                    UpdatedBy = 'DataMigrator-v1';",
                    new
                    {
                        row.ID,
                        ContractId = contractId,
                        MaterialIssueId = materialIssueId,
                        MaterialId = materialId,
                        ReceiptDate = row.NgayNhan,
                        Quantity = row.SoLuong,
                        ActualQuantity = row.SoLuongThuc,
                        UnitPrice = row.DonGia,
                        TotalAmount = row.SoTien,
                        InterestRate = row.LaiSuat,
                        InterestStartDate = row.NgayTinhLai,
                        InstallmentNo = ToNullableInt((object)row.Dot),
                        SeasonId = seasonId,
                        Description = row.GhiChu,
                        StagingYardId = stagingYardId,
                        TransportUnitPrice = row.DonGiaVanChuyen,
                        TransportAmount = row.TienVanChuyen,
                        ExtensionOfficerId = extensionOfficerId,
                        IsTransferredToInvestment = ToNullableInt((object)row.DaChuyenDauTu) == 1,
                        TransferUserName = row.NguoiChuyen,
                        TransferredAt = row.NgayChuyen,
                        IsDebtTransferred = ToNullableInt((object)row.ChuyenNo) == 1,
                        DebtTransferUserName = row.NguoiChuyenNo,
                        DebtTransferredAt = row.NgayChuyenNo,
                        OriginalReceiverName = row.NguoiNhanBanDau,
                        InvestmentId = investmentId,
                        CreatedByUserId = ToNullableInt((object)row.CreateBy),
                        ModifiedByUserId = ToNullableInt((object)row.ModifyBy),
                        ModifiedAt = row.DateModify,
                        LegacyIssueId = ToNullableInt((object)row.XuatVatTuID),
                        Status = 1,
                    }, pgTransaction);

                receiptsMigrated++;
                batchCount++;
                // Progress prints at the same 10,000-row marks at which the batch commits.
                if (receiptsMigrated % BatchSize == 0)
                    Console.WriteLine($"  Material receipt progress: {receiptsMigrated:N0} rows migrated...");

                // Commits, releases and reopens exactly as in the issue loop. A failure after this
                // point loses only the rows of the open batch.
                if (batchCount >= BatchSize)
                {
                    await pgTransaction.CommitAsync();
                    await pgTransaction.DisposeAsync();
                    pgTransaction = await pgsqlConnection.BeginTransactionAsync();
                    batchCount = 0;
                }
            }
        }
        catch
        {
            // Disposing the uncommitted transaction rolls back the open batch and frees the
            // connection before the error goes on.
            await pgTransaction.DisposeAsync();
            // Earlier committed receipt batches stay in the target, and a rerun upserts over them.
            throw;
        }
        // Commits the last partial batch, which is empty when the row count is a multiple of
        // 10,000.
        await pgTransaction.CommitAsync();
        await pgTransaction.DisposeAsync();
        Console.WriteLine($"Migrated {receiptsMigrated} material receipts.");
    }
}
