/*
 * Copies twelve logistics tables from a legacy SQL Server database into PostgreSQL logistics
 * tables, in an order where each parent table is written before the tables that point at it, and
 * upserts every row by Id. Before any section runs, it loads id sets from target reference tables
 * and some legacy tables, plus village-to-commune and commune-to-district maps. After each parent
 * section it reloads that table's ids, so later children are checked against what the target
 * really holds. A reference that fails a check is stored as null and the row is still written;
 * most such cases are logged through LogInvalidReferenceAsync to invalidFkWriter. The two largest
 * tables are streamed and committed in transactions of 10,000 rows, while the other sections
 * autocommit one statement per row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Npgsql;
using System.Data.SqlClient;

internal partial class Program
{
    /// <summary>
    /// Both connections are used directly. pgsqlConnection must already be open, because
    /// BeginTransactionAsync is called on it without Dapper opening it first. invalidFkWriter
    /// receives one entry per reference that is dropped after failing a target-side check, and
    /// every such call passes the target table, legacy row id, column, bad value and reason in that
    /// order.
    /// </summary>
    internal static async Task MigrateLogisticsAsync(NpgsqlConnection pgsqlConnection, SqlConnection mssqlConnection, StreamWriter invalidFkWriter)
    {
        // Pre-fetch valid reference IDs
        var validVillageIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM ref.Village")).ToHashSet();
        // Each set is loaded once, here at the start. Reference rows added to the target while the
        // method runs are not seen by the checks below. The HashSet turns every per-row check into
        // a constant-time lookup instead of a query.
        var validExtensionOfficerIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM ref.ExtensionOfficer")).ToHashSet();
        var validSeasonIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM ref.Season")).ToHashSet();
        var validCommuneIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM ref.Commune")).ToHashSet();
        var validDistrictIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM ref.District")).ToHashSet();

        // Pre-fetch source IDs from the legacy database
        var sourceStagingYardIds = (await mssqlConnection.QueryAsync<int>("SELECT ID FROM tbl_BaiTapKet")).ToHashSet();
        // These legacy id sets act as a first filter. A reference whose id is absent from the
        // legacy parent table is cleared with no log entry. Only a reference that exists in the
        // legacy table but is missing from the target is logged. This two-stage check is used for
        // staging yard references in section 2 and transport contract references in sections 6 and
        // 8.
        var sourceTransportContractIds = (await mssqlConnection.QueryAsync<int>("SELECT ID FROM tbl_HopDongVanChuyen")).ToHashSet();

        // The non-generic QueryAsync yields dynamic rows. PostgreSQL folds unquoted identifiers to
        // lower case, so the columns come back as id and communeid, which is why the members below
        // are read in lower case.
        var villageRows = await pgsqlConnection.QueryAsync("SELECT Id, CommuneId FROM ref.Village");
        Dictionary<int, int> communeByVillageId = new();
        foreach (var villageRow in villageRows)
        {
            int? villageRowId = ToNullableInt((object)villageRow.id);
            int? villageRowCommuneId = ToNullableInt((object)villageRow.communeid);
            // A village row with a null commune gives no map entry, so later derivation for that
            // village finds nothing and leaves the commune null. For example, the row (40, 9)
            // stores communeByVillageId[40] = 9, and a repeated key keeps the last value assigned.
            if (villageRowId.HasValue && villageRowCommuneId.HasValue)
            {
                communeByVillageId[villageRowId.Value] = villageRowCommuneId.Value;
            }
        }

        var communeRows = await pgsqlConnection.QueryAsync("SELECT Id, DistrictId FROM ref.Commune");
        Dictionary<int, int> districtByCommuneId = new();
        foreach (var communeRow in communeRows)
        {
            int? communeRowId = ToNullableInt((object)communeRow.id);
            int? communeRowDistrictId = ToNullableInt((object)communeRow.districtid);
            // This builds the commune-to-district map the same way, and rows lacking either value
            // are skipped. Sections 1 and 3 read the district only from this map, never from a
            // legacy column.
            if (communeRowId.HasValue && communeRowDistrictId.HasValue)
            {
                districtByCommuneId[communeRowId.Value] = communeRowDistrictId.Value;
            }
        }

        // These sets apply only in section 1, where XaID and CanBoNongVuID values absent from
        // tbl_Xa or tbl_DanhMucCanBoNongVu are cleared silently before the target check.
        var sourceCommuneIds = (await mssqlConnection.QueryAsync<int>("SELECT ID FROM tbl_Xa")).ToHashSet();
        var sourceExtensionOfficerIds = (await mssqlConnection.QueryAsync<int>("SELECT ID FROM tbl_DanhMucCanBoNongVu")).ToHashSet();
        var sourceVehicleIds = (await mssqlConnection.QueryAsync<int>("SELECT ID FROM tbl_XeVanChuyen")).ToHashSet();

        // 1. StagingYard
        Console.WriteLine("Migrating Staging Yards...");
        // The buffered QueryAsync reads the whole legacy table into memory before the loop starts.
        // That is acceptable here, unlike the streamed sections 2 and 8.
        var stagingYards = await mssqlConnection.QueryAsync(@"
        SELECT ID, TenBai, DonGia, ThonID, KhoangCach, MaBai, XaID, CanBoNongVuID, NgayApDung, GhiChu
        FROM tbl_BaiTapKet");

        int migratedStagingYardCount = 0;
        foreach (var stagingYard in stagingYards)
        {
            // ThonID goes through ToNullableInt, while XaID and CanBoNongVuID below go through
            // ParseNullableInt. Either way a null result skips every check for that column.
            int? villageId = ToNullableInt((object)stagingYard.ThonID);

            // A village missing from ref.Village is logged and cleared, but the yard is still
            // inserted. Once cleared, it can no longer seed the commune derivation further down.
            if (villageId is not null && !validVillageIds.Contains(villageId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "logistics.StagingYard", (object)stagingYard.ID, "VillageId", villageId.Value, "Referenced ref.Village does not exist in target");
                villageId = null;
            }

            int? communeId = ParseNullableInt((object)stagingYard.XaID);

            // An XaID not found in the legacy tbl_Xa is dropped without a log line. Only ids that
            // survive this step and then fail the target check reach invalidFkWriter.
            if (communeId is not null && !sourceCommuneIds.Contains(communeId.Value))
            {
                communeId = null;
            }

            // This check runs after the legacy filter, so a logged CommuneId means the commune
            // existed in the legacy data but is missing from ref.Commune.
            if (communeId is not null && !validCommuneIds.Contains(communeId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "logistics.StagingYard", (object)stagingYard.ID, "CommuneId", communeId.Value, "Referenced ref.Commune does not exist in target");
                communeId = null;
            }

            // The commune is taken from the village only when no usable XaID remains. For example,
            // XaID 12 missing from tbl_Xa becomes null, and village 40 with communeByVillageId[40]
            // = 9 then gives commune 9. A derived commune comes from ref.Village itself, so it is
            // not checked against validCommuneIds again.
            if (communeId is null && villageId is not null && communeByVillageId.TryGetValue(villageId.Value, out int derivedCommuneId))
            {
                communeId = derivedCommuneId;
            }

            int? districtId = null;

            // The district is always derived from whichever commune survived, whether taken
            // directly or through the village. If the commune has no map entry, the district stays
            // null with no log line.
            if (communeId is not null && districtByCommuneId.TryGetValue(communeId.Value, out int derivedDistrictId))
            {
                districtId = derivedDistrictId;
            }

            // A derived district is validated because ref.Commune may point at a district id
            // absent from ref.District. For example, commune 9 mapping to district 3 with no row 3
            // logs DistrictId 3 and stores null.
            if (districtId is not null && !validDistrictIds.Contains(districtId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "logistics.StagingYard", (object)stagingYard.ID, "DistrictId", districtId.Value, "Referenced ref.District does not exist in target");
                districtId = null;
            }

            int? extensionOfficerId = ParseNullableInt((object)stagingYard.CanBoNongVuID);

            // The extension officer uses the same two-stage filter as the commune. It is cleared
            // silently when absent from tbl_DanhMucCanBoNongVu, and logged when present there but
            // missing from ref.ExtensionOfficer.
            if (extensionOfficerId is not null && !sourceExtensionOfficerIds.Contains(extensionOfficerId.Value))
            {
                extensionOfficerId = null;
            }

            if (extensionOfficerId is not null && !validExtensionOfficerIds.Contains(extensionOfficerId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "logistics.StagingYard", (object)stagingYard.ID, "ExtensionOfficerId", extensionOfficerId.Value, "Referenced ref.ExtensionOfficer does not exist in target");
                extensionOfficerId = null;
            }

            // The upsert makes reruns repeatable. A new Id inserts with CreatedBy set, while an
            // existing Id overwrites every listed column and stamps UpdatedAt and UpdatedBy.
            // CreatedBy is left as first written because it is not in the update list.
            const string query = @"INSERT INTO logistics.StagingYard
                (Id, Code, Name, Description, VillageId, CommuneId, DistrictId, ExtensionOfficerId, DistanceKm, BaseRate, EffectiveFrom, Status, CreatedBy)
              VALUES
                (@Id, @Code, @Name, @Description, @VillageId, @CommuneId, @DistrictId, @ExtensionOfficerId, @DistanceKm, @BaseRate, @EffectiveFrom, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                Code = EXCLUDED.Code,
                Name = EXCLUDED.Name,
                Description = EXCLUDED.Description,
                VillageId = EXCLUDED.VillageId,
                CommuneId = EXCLUDED.CommuneId,
                DistrictId = EXCLUDED.DistrictId,
                ExtensionOfficerId = EXCLUDED.ExtensionOfficerId,
                DistanceKm = EXCLUDED.DistanceKm,
                BaseRate = EXCLUDED.BaseRate,
                EffectiveFrom = EXCLUDED.EffectiveFrom,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';";

            // The parameter names must match the @ placeholders in the query. Legacy values other
            // than the checked references pass through as the dynamic row returned them, and
            // Status is always 1.
            var param = new
            {
                Id = stagingYard.ID,
                Code = stagingYard.MaBai,
                Name = stagingYard.TenBai,
                Description = stagingYard.GhiChu,
                VillageId = villageId,
                CommuneId = communeId,
                DistrictId = districtId,
                ExtensionOfficerId = extensionOfficerId,
                DistanceKm = stagingYard.KhoangCach,
                BaseRate = stagingYard.DonGia,
                EffectiveFrom = stagingYard.NgayApDung,
                Status = 1
            };

            // Each call autocommits on its own. If a later row fails, the yards already written
            // stay in the target, and a rerun simply upserts them again.
            await pgsqlConnection.ExecuteAsync(query, param);
            migratedStagingYardCount++;
        }

        Console.WriteLine($"Migrated {migratedStagingYardCount} staging yards.");

        // The id set is reloaded from the target after writing, so it holds the yards from this
        // run plus any left from earlier runs. Sections 2 and 11 check against it.
        var validStagingYardIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM logistics.StagingYard")).ToHashSet();

        // 2. TransportRate
        Console.WriteLine("Migrating Transport Rates...");
        // With buffered: false, rows are streamed one at a time instead of held in memory, and
        // ORDER BY ID makes the batches follow id order. While this reader is open, the loop must
        // not issue commands on mssqlConnection, since SqlClient allows only one open data reader
        // per connection unless MARS is enabled.
        var transportRates = mssqlConnection.Query(@"
        SELECT ID, NgayApDung, DonGia, DotApDung, BaiTapKetID, VuTrongID, DonGiaVanChuyenVatTu, NgayAD_GiaVC_VT, TangGiam
        FROM tbl_BaiTapKet_GiaCuoc
        ORDER BY ID", buffered: false);

        int migratedTransportRateCount = 0;
        // One constant drives both the progress line and the commit size, so each progress message
        // lines up with a commit.
        const int transportRateBatchSize = 10000;
        int pendingTransportRateBatchCount = 0;
        // The first transaction is opened before the loop so that every row in the first batch is
        // written inside it. The variable is reassigned after each commit, which is why the catch
        // and the final commit act on whichever transaction is currently open.
        var transportRateTransaction = await pgsqlConnection.BeginTransactionAsync();
        try
        {
            foreach (var transportRate in transportRates)
            {
                // The staging yard reference gets the two-stage filter. Ids absent from
                // tbl_BaiTapKet are cleared silently, and ids present there but missing from
                // logistics.StagingYard are logged.
                int? stagingYardId = ToNullableInt((object)transportRate.BaiTapKetID);

                if (stagingYardId is not null && !sourceStagingYardIds.Contains(stagingYardId.Value))
                {
                    stagingYardId = null;
                }

                if (stagingYardId is not null && !validStagingYardIds.Contains(stagingYardId.Value))
                {
                    await LogInvalidReferenceAsync(invalidFkWriter, "logistics.TransportRate", (object)transportRate.ID, "StagingYardId", stagingYardId.Value, "Referenced logistics.StagingYard does not exist in target");
                    stagingYardId = null;
                }

                // The season is checked only against the target ref.Season, and this pattern
                // repeats in every later section.
                int? seasonId = ToNullableInt((object)transportRate.VuTrongID);

                if (seasonId is not null && !validSeasonIds.Contains(seasonId.Value))
                {
                    await LogInvalidReferenceAsync(invalidFkWriter, "logistics.TransportRate", (object)transportRate.ID, "SeasonId", seasonId.Value, "Referenced ref.Season does not exist in target");
                    seasonId = null;
                }

                const string query = @"INSERT INTO logistics.TransportRate
                    (Id, StagingYardId, SeasonId, ApplyBatchNo, EffectiveFrom, BaseRate, MaterialRate, MaterialRateEffectiveFrom, AdjustmentRate, Status, CreatedBy)
                  VALUES
                    (@Id, @StagingYardId, @SeasonId, @ApplyBatchNo, @EffectiveFrom, @BaseRate, @MaterialRate, @MaterialRateEffectiveFrom, @AdjustmentRate, @Status, 'DataMigrator-v1')
                  ON CONFLICT (Id) DO UPDATE SET
                    StagingYardId = EXCLUDED.StagingYardId,
                    SeasonId = EXCLUDED.SeasonId,
                    ApplyBatchNo = EXCLUDED.ApplyBatchNo,
                    EffectiveFrom = EXCLUDED.EffectiveFrom,
                    BaseRate = EXCLUDED.BaseRate,
                    MaterialRate = EXCLUDED.MaterialRate,
                    MaterialRateEffectiveFrom = EXCLUDED.MaterialRateEffectiveFrom,
                    AdjustmentRate = EXCLUDED.AdjustmentRate,
                    Status = EXCLUDED.Status,
                    UpdatedAt = NOW(),
                    UpdatedBy = 'DataMigrator-v1';";

                // DotApDung is converted to int? through ToNullableInt, while the other legacy
                // values are passed unchanged.
                var param = new
                {
                    Id = transportRate.ID,
                    StagingYardId = stagingYardId,
                    SeasonId = seasonId,
                    ApplyBatchNo = ToNullableInt((object)transportRate.DotApDung),
                    EffectiveFrom = transportRate.NgayApDung,
                    BaseRate = transportRate.DonGia,
                    MaterialRate = transportRate.DonGiaVanChuyenVatTu,
                    MaterialRateEffectiveFrom = transportRate.NgayAD_GiaVC_VT,
                    AdjustmentRate = transportRate.TangGiam,
                    Status = 1
                };

                // The row joins the currently open batch transaction, so it becomes visible only
                // when that batch commits.
                await pgsqlConnection.ExecuteAsync(query, param, transaction: transportRateTransaction);
                migratedTransportRateCount++;
                pendingTransportRateBatchCount++;

                // The total count triggers progress output. For example, rows 10,000 and 20,000
                // each print a line, while 9,999 does not.
                if (migratedTransportRateCount % transportRateBatchSize == 0)
                {
                    Console.WriteLine($"  Transport rate progress: {migratedTransportRateCount:N0} rows migrated...");
                }

                // When the open batch reaches 10,000 rows, it is committed and disposed and a
                // fresh transaction is begun. For example, 25,000 rows give commits at 10,000 and
                // 20,000, and the final commit after the loop writes the last 5,000. On an error,
                // batches already committed stay in the target.
                if (pendingTransportRateBatchCount >= transportRateBatchSize)
                {
                    await transportRateTransaction.CommitAsync();
                    await transportRateTransaction.DisposeAsync();
                    transportRateTransaction = await pgsqlConnection.BeginTransactionAsync();
                    pendingTransportRateBatchCount = 0;
                }
            }
        }
        catch
        {
            // Disposing the uncommitted transaction rolls back the open batch and frees the
            // connection before the error goes on.
            await transportRateTransaction.DisposeAsync();
            throw;
        }

        // This commits the partial last batch. It runs even when the source is empty or the count
        // was an exact multiple of 10,000, in which case it commits an empty transaction.
        await transportRateTransaction.CommitAsync();
        await transportRateTransaction.DisposeAsync();

        Console.WriteLine($"Migrated {migratedTransportRateCount} transport rates.");

        // 3. MaterialStagingYard
        Console.WriteLine("Migrating Material Staging Yards...");
        // Material staging yards mirror section 1, except that no legacy-side filter is applied.
        // Every reference that fails the check is logged.
        var materialStagingYards = await mssqlConnection.QueryAsync(@"
        SELECT ID, TenBai, ThonID, XaID, KhoangCach, DonGia, GhiChu, CanBoNongVuID, NgayApDung, QuocLo, NoiDong, Vung
        FROM tbl_BaiTapKetVatTu");

        int migratedMaterialStagingYardCount = 0;
        foreach (var msy in materialStagingYards)
        {
            int? villageId = ToNullableInt((object)msy.ThonID);
            if (villageId is not null && !validVillageIds.Contains(villageId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "logistics.MaterialStagingYard", (object)msy.ID, "VillageId", villageId.Value, "Referenced ref.Village does not exist in target");
                villageId = null;
            }

            // Here XaID goes through ToNullableInt and is checked only against ref.Commune, unlike
            // the ParseNullableInt-plus-legacy-filter path in section 1.
            int? communeId = ToNullableInt((object)msy.XaID);
            if (communeId is not null && !validCommuneIds.Contains(communeId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "logistics.MaterialStagingYard", (object)msy.ID, "CommuneId", communeId.Value, "Referenced ref.Commune does not exist in target");
                communeId = null;
            }

            // The commune is derived from the village exactly as for staging yards, and only when
            // no valid XaID remains.
            if (communeId is null && villageId is not null && communeByVillageId.TryGetValue(villageId.Value, out int derivedCommuneId))
            {
                communeId = derivedCommuneId;
            }

            int? districtId = null;
            if (communeId is not null && districtByCommuneId.TryGetValue(communeId.Value, out int derivedDistrictId))
            {
                districtId = derivedDistrictId;
            }

            if (districtId is not null && !validDistrictIds.Contains(districtId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "logistics.MaterialStagingYard", (object)msy.ID, "DistrictId", districtId.Value, "Referenced ref.District does not exist in target");
                districtId = null;
            }

            int? extensionOfficerId = ToNullableInt((object)msy.CanBoNongVuID);
            if (extensionOfficerId is not null && !validExtensionOfficerIds.Contains(extensionOfficerId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "logistics.MaterialStagingYard", (object)msy.ID, "ExtensionOfficerId", extensionOfficerId.Value, "Referenced ref.ExtensionOfficer does not exist in target");
                extensionOfficerId = null;
            }

            const string query = @"INSERT INTO logistics.MaterialStagingYard
                (Id, Code, Name, Description, VillageId, CommuneId, DistrictId, ExtensionOfficerId, DistanceKm, BaseRate, EffectiveFrom, HighwayCode, InnerAreaCode, ZoneCode, Status, CreatedBy)
              VALUES
                (@Id, @Code, @Name, @Description, @VillageId, @CommuneId, @DistrictId, @ExtensionOfficerId, @DistanceKm, @BaseRate, @EffectiveFrom, @HighwayCode, @InnerAreaCode, @ZoneCode, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                Code = EXCLUDED.Code,
                Name = EXCLUDED.Name,
                Description = EXCLUDED.Description,
                VillageId = EXCLUDED.VillageId,
                CommuneId = EXCLUDED.CommuneId,
                DistrictId = EXCLUDED.DistrictId,
                ExtensionOfficerId = EXCLUDED.ExtensionOfficerId,
                DistanceKm = EXCLUDED.DistanceKm,
                BaseRate = EXCLUDED.BaseRate,
                EffectiveFrom = EXCLUDED.EffectiveFrom,
                HighwayCode = EXCLUDED.HighwayCode,
                InnerAreaCode = EXCLUDED.InnerAreaCode,
                ZoneCode = EXCLUDED.ZoneCode,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';";

            // Code is always sent as null. Because the conflict clause also sets Code from
            // EXCLUDED, a rerun writes null over any existing Code. The highway, inner-area and
            // zone codes are copied directly from QuocLo, NoiDong and Vung.
            var param = new
            {
                Id = msy.ID,
                Code = (string)null,
                Name = msy.TenBai,
                Description = msy.GhiChu,
                VillageId = villageId,
                CommuneId = communeId,
                DistrictId = districtId,
                ExtensionOfficerId = extensionOfficerId,
                DistanceKm = msy.KhoangCach,
                BaseRate = msy.DonGia,
                EffectiveFrom = msy.NgayApDung,
                HighwayCode = msy.QuocLo,
                InnerAreaCode = msy.NoiDong,
                ZoneCode = msy.Vung,
                Status = 1
            };

            await pgsqlConnection.ExecuteAsync(query, param);
            migratedMaterialStagingYardCount++;
        }

        Console.WriteLine($"Migrated {migratedMaterialStagingYardCount} material staging yards.");

        // This reload lets section 4 check material yard references against what is actually in
        // the target.
        var validMaterialStagingYardIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM logistics.MaterialStagingYard")).ToHashSet();

        // 4. MaterialTransportRate
        Console.WriteLine("Migrating Material Transport Rates...");
        var materialTransportRates = await mssqlConnection.QueryAsync(@"
        SELECT ID, NgayApDung, DonGia, DotApDung, BaiTapKetID, VuTrongID, GhiChu
        FROM tbl_BaiTapKet_GiaCuocVatTu");

        int migratedMaterialTransportRateCount = 0;
        foreach (var mtr in materialTransportRates)
        {
            // BaiTapKetID here is checked only against logistics.MaterialStagingYard, with no
            // legacy-side filter.
            int? msyId = ToNullableInt((object)mtr.BaiTapKetID);
            if (msyId is not null && !validMaterialStagingYardIds.Contains(msyId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "logistics.MaterialTransportRate", (object)mtr.ID, "MaterialStagingYardId", msyId.Value, "Referenced logistics.MaterialStagingYard does not exist in target");
                msyId = null;
            }

            int? seasonId = ToNullableInt((object)mtr.VuTrongID);
            if (seasonId is not null && !validSeasonIds.Contains(seasonId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "logistics.MaterialTransportRate", (object)mtr.ID, "SeasonId", seasonId.Value, "Referenced ref.Season does not exist in target");
                seasonId = null;
            }

            const string query = @"INSERT INTO logistics.MaterialTransportRate
                (Id, MaterialStagingYardId, SeasonId, ApplyBatchNo, EffectiveFrom, Rate, Description, Status, CreatedBy)
              VALUES
                (@Id, @MaterialStagingYardId, @SeasonId, @ApplyBatchNo, @EffectiveFrom, @Rate, @Description, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                MaterialStagingYardId = EXCLUDED.MaterialStagingYardId,
                SeasonId = EXCLUDED.SeasonId,
                ApplyBatchNo = EXCLUDED.ApplyBatchNo,
                EffectiveFrom = EXCLUDED.EffectiveFrom,
                Rate = EXCLUDED.Rate,
                Description = EXCLUDED.Description,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';";

            var param = new
            {
                Id = mtr.ID,
                MaterialStagingYardId = msyId,
                SeasonId = seasonId,
                ApplyBatchNo = ToNullableInt((object)mtr.DotApDung),
                EffectiveFrom = mtr.NgayApDung,
                Rate = mtr.DonGia,
                Description = mtr.GhiChu,
                Status = 1
            };

            await pgsqlConnection.ExecuteAsync(query, param);
            migratedMaterialTransportRateCount++;
        }

        Console.WriteLine($"Migrated {migratedMaterialTransportRateCount} material transport rates.");
        // 5. TransportContract
        Console.WriteLine("Migrating Transport Contracts...");
        // Transport contracts carry only the season reference. CumID is stored as LegacyClusterId
        // with no check, and the remaining columns are copied as read.
        var transportContracts = await mssqlConnection.QueryAsync(@"
        SELECT ID, TenChuHopDong, NgayHopDong, DienThoai, DiaChi, GhiChu, MaHopDong, CumID, VuTrongID, CMT, SoTKNganHang, MaSoThue, DaChuyenVu, NgayCapCMT, NoiCap, NguyenQuan, MuaTaiBanCan
        FROM tbl_HopDongVanChuyen");

        int migratedTransportContractCount = 0;
        foreach (var tc in transportContracts)
        {
            int? seasonId = ToNullableInt((object)tc.VuTrongID);
            if (seasonId is not null && !validSeasonIds.Contains(seasonId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "logistics.TransportContract", (object)tc.ID, "SeasonId", seasonId.Value, "Referenced ref.Season does not exist in target");
                seasonId = null;
            }

            const string query = @"INSERT INTO logistics.TransportContract
                (Id, Code, ContractHolderName, ContractDate, PhoneNumber, Address, Notes, SeasonId, LegacyClusterId, NationalIdNo, BankAccountNo, TaxCode, IsMigratedSeason, NationalIdIssuedAt, NationalIdIssuedPlace, Hometown, BuyAtScale, Status, CreatedBy)
              VALUES
                (@Id, @Code, @ContractHolderName, @ContractDate, @PhoneNumber, @Address, @Notes, @SeasonId, @LegacyClusterId, @NationalIdNo, @BankAccountNo, @TaxCode, @IsMigratedSeason, @NationalIdIssuedAt, @NationalIdIssuedPlace, @Hometown, @BuyAtScale, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                Code = EXCLUDED.Code,
                ContractHolderName = EXCLUDED.ContractHolderName,
                ContractDate = EXCLUDED.ContractDate,
                PhoneNumber = EXCLUDED.PhoneNumber,
                Address = EXCLUDED.Address,
                Notes = EXCLUDED.Notes,
                SeasonId = EXCLUDED.SeasonId,
                LegacyClusterId = EXCLUDED.LegacyClusterId,
                NationalIdNo = EXCLUDED.NationalIdNo,
                BankAccountNo = EXCLUDED.BankAccountNo,
                TaxCode = EXCLUDED.TaxCode,
                IsMigratedSeason = EXCLUDED.IsMigratedSeason,
                NationalIdIssuedAt = EXCLUDED.NationalIdIssuedAt,
                NationalIdIssuedPlace = EXCLUDED.NationalIdIssuedPlace,
                Hometown = EXCLUDED.Hometown,
                BuyAtScale = EXCLUDED.BuyAtScale,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';";

            var param = new
            {
                Id = tc.ID,
                Code = tc.MaHopDong,
                ContractHolderName = tc.TenChuHopDong,
                ContractDate = tc.NgayHopDong,
                PhoneNumber = tc.DienThoai,
                Address = tc.DiaChi,
                Notes = tc.GhiChu,
                SeasonId = seasonId,
                LegacyClusterId = ToNullableInt((object)tc.CumID),
                NationalIdNo = tc.CMT,
                BankAccountNo = tc.SoTKNganHang,
                TaxCode = tc.MaSoThue,
                IsMigratedSeason = ToNullableInt((object)tc.DaChuyenVu) == 1,
                NationalIdIssuedAt = tc.NgayCapCMT,
                NationalIdIssuedPlace = tc.NoiCap,
                Hometown = tc.NguyenQuan,
                BuyAtScale = ToNullableInt((object)tc.MuaTaiBanCan) == 1,
                Status = 1
            };

            await pgsqlConnection.ExecuteAsync(query, param);
            migratedTransportContractCount++;
        }

        Console.WriteLine($"Migrated {migratedTransportContractCount} transport contracts.");

        // These contract ids, read back from the target, serve sections 6, 8, 10 and 12.
        var validTransportContractIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM logistics.TransportContract")).ToHashSet();
        // 6. Vehicle
        Console.WriteLine("Migrating Vehicles...");
        var vehicles = await mssqlConnection.QueryAsync(@"
        SELECT ID, SoXe, TenLaiXe, LoaiXe, TrongTai, GhiChu, HopDongVanChuyenID, MaSoXe, VuTrongID
        FROM tbl_XeVanChuyen");

        int migratedVehicleCount = 0;
        foreach (var v in vehicles)
        {
            // Vehicles apply the two-stage contract filter. Ids absent from tbl_HopDongVanChuyen
            // are cleared silently, and ids present there but missing from the target are logged.
            int? transportContractId = ToNullableInt((object)v.HopDongVanChuyenID);
            if (transportContractId is not null && !sourceTransportContractIds.Contains(transportContractId.Value))
            {
                transportContractId = null;
            }

            if (transportContractId is not null && !validTransportContractIds.Contains(transportContractId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "logistics.Vehicle", (object)v.ID, "TransportContractId", transportContractId.Value, "Referenced logistics.TransportContract does not exist in target");
                transportContractId = null;
            }

            int? seasonId = ToNullableInt((object)v.VuTrongID);
            if (seasonId is not null && !validSeasonIds.Contains(seasonId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "logistics.Vehicle", (object)v.ID, "SeasonId", seasonId.Value, "Referenced ref.Season does not exist in target");
                seasonId = null;
            }

            const string query = @"INSERT INTO logistics.Vehicle
                (Id, TransportContractId, SeasonId, Code, LicensePlate, DriverName, VehicleType, CapacityKg, Notes, Status, CreatedBy)
              VALUES
                (@Id, @TransportContractId, @SeasonId, @Code, @LicensePlate, @DriverName, @VehicleType, @CapacityKg, @Notes, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                TransportContractId = EXCLUDED.TransportContractId,
                SeasonId = EXCLUDED.SeasonId,
                Code = EXCLUDED.Code,
                LicensePlate = EXCLUDED.LicensePlate,
                DriverName = EXCLUDED.DriverName,
                VehicleType = EXCLUDED.VehicleType,
                CapacityKg = EXCLUDED.CapacityKg,
                Notes = EXCLUDED.Notes,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';";

            var param = new
            {
                Id = v.ID,
                TransportContractId = transportContractId,
                SeasonId = seasonId,
                Code = v.MaSoXe,
                LicensePlate = v.SoXe,
                DriverName = v.TenLaiXe,
                VehicleType = v.LoaiXe,
                CapacityKg = v.TrongTai,
                Notes = v.GhiChu,
                Status = 1
            };

            await pgsqlConnection.ExecuteAsync(query, param);
            migratedVehicleCount++;
        }

        Console.WriteLine($"Migrated {migratedVehicleCount} vehicles.");

        // The vehicle ids read back from the target are used by sections 8 and 12.
        var validVehicleIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM logistics.Vehicle")).ToHashSet();
        // 7. TransportMaterial
        Console.WriteLine("Migrating Transport Materials...");
        // Transport materials have no references to check. Each row is just mapped and upserted.
        var transportMaterials = await mssqlConnection.QueryAsync(@"
        SELECT ID, Ten, DonViTinh, GhiChu, TienMat, MaVatTu
        FROM tbl_VatTuVanChuyen");

        int migratedTransportMaterialCount = 0;
        foreach (var transportMaterial in transportMaterials)
        {
            const string query = @"INSERT INTO logistics.TransportMaterial
                (Id, Code, Name, Unit, Notes, IsCashItem, Status, CreatedBy)
              VALUES
                (@Id, @Code, @Name, @Unit, @Notes, @IsCashItem, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                Code = EXCLUDED.Code,
                Name = EXCLUDED.Name,
                Unit = EXCLUDED.Unit,
                Notes = EXCLUDED.Notes,
                IsCashItem = EXCLUDED.IsCashItem,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';";

            // IsCashItem is true only when TienMat converts to exactly 1, so null and other values
            // give false.
            var param = new
            {
                Id = transportMaterial.ID,
                Code = transportMaterial.MaVatTu,
                Name = transportMaterial.Ten,
                Unit = transportMaterial.DonViTinh,
                Notes = transportMaterial.GhiChu,
                IsCashItem = ToNullableInt((object)transportMaterial.TienMat) == 1,
                Status = 1
            };

            await pgsqlConnection.ExecuteAsync(query, param);
            migratedTransportMaterialCount++;
        }

        Console.WriteLine($"Migrated {migratedTransportMaterialCount} transport materials.");

        // This set validates VatTuID in section 8.
        var validTransportMaterialIds = (await pgsqlConnection.QueryAsync<int>("SELECT Id FROM logistics.TransportMaterial")).ToHashSet();
        // 8. TransportAdvance
        Console.WriteLine("Migrating Transport Advances...");
        // The read is streamed like section 2, so the same one-reader rule applies to
        // mssqlConnection while the loop runs.
        var transportAdvances = mssqlConnection.Query(@"
        SELECT ID, HopDongVanChuyenID, XeID, VatTuID, SoLuong, DonGia, NgayUng, SoChungTu, DaThanhToan, VuTrongID, SoTien, GhiChu, NoiTamUngVatTuID, BangChu, Status
        FROM tbl_UngVatTuVanChuyen
        ORDER BY ID", buffered: false);

        int migratedTransportAdvanceCount = 0;
        const int transportAdvanceBatchSize = 10000;
        int pendingTransportAdvanceBatchCount = 0;
        var transportAdvanceTransaction = await pgsqlConnection.BeginTransactionAsync();

        try
        {
            foreach (var transportAdvance in transportAdvances)
            {
                int? transportContractId = ToNullableInt((object)transportAdvance.HopDongVanChuyenID);
                // The contract gets the two-stage filter, as in section 6. Vehicle, material and
                // season below are checked only against the target.
                if (transportContractId is not null && !sourceTransportContractIds.Contains(transportContractId.Value))
                {
                    transportContractId = null;
                }

                if (transportContractId is not null && !validTransportContractIds.Contains(transportContractId.Value))
                {
                    await LogInvalidReferenceAsync(invalidFkWriter, "logistics.TransportAdvance", (object)transportAdvance.ID, "TransportContractId", transportContractId.Value, "Referenced logistics.TransportContract does not exist in target");
                    transportContractId = null;
                }

                int? vehicleId = ToNullableInt((object)transportAdvance.XeID);
                // XeID is checked against the vehicle ids reloaded after section 6, so a vehicle
                // whose own row was written still counts as valid even if its contract was
                // cleared.
                if (vehicleId is not null && !validVehicleIds.Contains(vehicleId.Value))
                {
                    await LogInvalidReferenceAsync(invalidFkWriter, "logistics.TransportAdvance", (object)transportAdvance.ID, "VehicleId", vehicleId.Value, "Referenced logistics.Vehicle does not exist in target");
                    vehicleId = null;
                }

                int? transportMaterialId = ToNullableInt((object)transportAdvance.VatTuID);
                if (transportMaterialId is not null && !validTransportMaterialIds.Contains(transportMaterialId.Value))
                {
                    await LogInvalidReferenceAsync(invalidFkWriter, "logistics.TransportAdvance", (object)transportAdvance.ID, "TransportMaterialId", transportMaterialId.Value, "Referenced logistics.TransportMaterial does not exist in target");
                    transportMaterialId = null;
                }

                int? seasonId = ToNullableInt((object)transportAdvance.VuTrongID);
                if (seasonId is not null && !validSeasonIds.Contains(seasonId.Value))
                {
                    await LogInvalidReferenceAsync(invalidFkWriter, "logistics.TransportAdvance", (object)transportAdvance.ID, "SeasonId", seasonId.Value, "Referenced ref.Season does not exist in target");
                    seasonId = null;
                }

                const string query = @"INSERT INTO logistics.TransportAdvance
                    (Id, TransportContractId, VehicleId, TransportMaterialId, SeasonId, Quantity, UnitPrice, Amount, AdvanceDate, VoucherNo, IsSettled, Description, LegacyInternalLocationId, AmountInWords, Status, CreatedBy)
                  VALUES
                    (@Id, @TransportContractId, @VehicleId, @TransportMaterialId, @SeasonId, @Quantity, @UnitPrice, @Amount, @AdvanceDate, @VoucherNo, @IsSettled, @Description, @LegacyInternalLocationId, @AmountInWords, @Status, 'DataMigrator-v1')
                  ON CONFLICT (Id) DO UPDATE SET
                    TransportContractId = EXCLUDED.TransportContractId,
                    VehicleId = EXCLUDED.VehicleId,
                    TransportMaterialId = EXCLUDED.TransportMaterialId,
                    SeasonId = EXCLUDED.SeasonId,
                    Quantity = EXCLUDED.Quantity,
                    UnitPrice = EXCLUDED.UnitPrice,
                    Amount = EXCLUDED.Amount,
                    AdvanceDate = EXCLUDED.AdvanceDate,
                    VoucherNo = EXCLUDED.VoucherNo,
                    IsSettled = EXCLUDED.IsSettled,
                    Description = EXCLUDED.Description,
                    LegacyInternalLocationId = EXCLUDED.LegacyInternalLocationId,
                    AmountInWords = EXCLUDED.AmountInWords,
                    Status = EXCLUDED.Status,
                    UpdatedAt = NOW(),
                    UpdatedBy = 'DataMigrator-v1';";

                // Unlike most sections, Status comes from the legacy row, and only a null falls
                // back to 1. For example, Status 0 stays 0. IsSettled is true only for DaThanhToan
                // equal to 1.
                var param = new
                {
                    Id = transportAdvance.ID,
                    TransportContractId = transportContractId,
                    VehicleId = vehicleId,
                    TransportMaterialId = transportMaterialId,
                    SeasonId = seasonId,
                    Quantity = transportAdvance.SoLuong,
                    UnitPrice = transportAdvance.DonGia,
                    Amount = transportAdvance.SoTien,
                    AdvanceDate = transportAdvance.NgayUng,
                    VoucherNo = transportAdvance.SoChungTu,
                    IsSettled = ToNullableInt((object)transportAdvance.DaThanhToan) == 1,
                    Description = transportAdvance.GhiChu,
                    LegacyInternalLocationId = ToNullableInt((object)transportAdvance.NoiTamUngVatTuID),
                    AmountInWords = transportAdvance.BangChu,
                    Status = ToNullableInt((object)transportAdvance.Status) ?? 1
                };

                // The insert goes into the currently open batch transaction and is committed with
                // its batch of 10,000.
                await pgsqlConnection.ExecuteAsync(query, param, transaction: transportAdvanceTransaction);
                migratedTransportAdvanceCount++;
                pendingTransportAdvanceBatchCount++;

                if (migratedTransportAdvanceCount % transportAdvanceBatchSize == 0)
                {
                    Console.WriteLine($"  Transport advance progress: {migratedTransportAdvanceCount:N0} rows migrated...");
                }

                // The rollover works as in section 2. The pending counter resets after each
                // commit, while the total keeps counting for progress output.
                if (pendingTransportAdvanceBatchCount >= transportAdvanceBatchSize)
                {
                    await transportAdvanceTransaction.CommitAsync();
                    await transportAdvanceTransaction.DisposeAsync();
                    transportAdvanceTransaction = await pgsqlConnection.BeginTransactionAsync();
                    pendingTransportAdvanceBatchCount = 0;
                }
            }
        }
        catch
        {
            // Disposing the uncommitted transaction rolls back the open batch and frees the
            // connection before the error goes on.
            await transportAdvanceTransaction.DisposeAsync();
            throw;
        }

        // This commits the remaining rows, or an empty transaction when none are pending.
        await transportAdvanceTransaction.CommitAsync();
        await transportAdvanceTransaction.DisposeAsync();

        Console.WriteLine($"Migrated {migratedTransportAdvanceCount} transport advances.");

        // 9. TransportPaymentBatch
        Console.WriteLine("Migrating Transport Payment Batches...");
        var transportPaymentBatches = await mssqlConnection.QueryAsync(@"
        SELECT DotTT, Ngay, VuTrongID
        FROM tbl_DotTTVanChuyen");

        // The map links each legacy batch to its computed target id so that section 10 can find
        // it. The keys contain only digits, the text null and a bar, so the case-insensitive
        // comparer has no visible effect.
        Dictionary<string, long> transportPaymentBatchIdByKey = new(StringComparer.OrdinalIgnoreCase);
        int migratedTransportPaymentBatchCount = 0;
        foreach (var batch in transportPaymentBatches)
        {
            int? seasonId = ToNullableInt((object)batch.VuTrongID);
            if (seasonId is not null && !validSeasonIds.Contains(seasonId.Value))
            {
                // No ID column is selected for this table, so DotTT is passed where other sections
                // pass the row id.
                await LogInvalidReferenceAsync(invalidFkWriter, "logistics.TransportPaymentBatch", (object)batch.DotTT, "SeasonId", seasonId.Value, "Referenced ref.Season does not exist in target");
                seasonId = null;
            }

            int? batchNo = ToNullableInt((object)batch.DotTT);
            // The target Id is computed by ComputeHashKey from a fixed label, the batch number,
            // the validated season and the date. The ON CONFLICT (Id) update can only match a
            // previous run's row when that call returns the same value for the same inputs.
            long batchId = ComputeHashKey(new object[] { "TransportPaymentBatch", batchNo, seasonId, batch.Ngay });
            // The key uses the season after validation. For example, season 5 with batch 3 gives
            // 5|3, and an unknown season 7 with batch 3 gives null|3. If two rows share season and
            // batch number, the later one replaces the earlier in the map.
            string batchKey = $"{seasonId?.ToString() ?? "null"}|{batchNo?.ToString() ?? "null"}";
            transportPaymentBatchIdByKey[batchKey] = batchId;

            const string query = @"INSERT INTO logistics.TransportPaymentBatch
                (Id, LegacyBatchNo, SeasonId, BatchDate, Name, Status, CreatedBy)
              VALUES
                (@Id, @LegacyBatchNo, @SeasonId, @BatchDate, @Name, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                LegacyBatchNo = EXCLUDED.LegacyBatchNo,
                SeasonId = EXCLUDED.SeasonId,
                BatchDate = EXCLUDED.BatchDate,
                Name = EXCLUDED.Name,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';";

            // The name is built from the batch number. For example, batch 4 gives Transport Batch
            // 4, and a null number gives plain Transport Batch.
            var param = new
            {
                Id = batchId,
                LegacyBatchNo = batchNo,
                SeasonId = seasonId,
                BatchDate = batch.Ngay,
                Name = batchNo.HasValue ? $"Transport Batch {batchNo.Value}" : "Transport Batch",
                Status = 1
            };

            await pgsqlConnection.ExecuteAsync(query, param);
            migratedTransportPaymentBatchCount++;
        }

        Console.WriteLine($"Migrated {migratedTransportPaymentBatchCount} transport payment batches.");
        // 10. TransportPayment
        Console.WriteLine("Migrating Transport Payments...");
        // Payments refer to a contract, a season and a payment batch. The batch is resolved
        // through the map from section 9 rather than through an id set.
        var transportPayments = await mssqlConnection.QueryAsync(@"
        SELECT ID, HopDongVanChuyenID, TongTienTamUng, TongTienVanChuyen, NgayThanhToan, VuTrongID, DotThanhToanID
        FROM tbl_ThanhToanVanChuyen");

        int migratedTransportPaymentCount = 0;
        foreach (var tp in transportPayments)
        {
            int? transportContractId = ToNullableInt((object)tp.HopDongVanChuyenID);
            // The contract is checked only against the target, with no legacy-side filter.
            if (transportContractId is not null && !validTransportContractIds.Contains(transportContractId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "logistics.TransportPayment", (object)tp.ID, "TransportContractId", transportContractId.Value, "Referenced logistics.TransportContract does not exist in target");
                transportContractId = null;
            }

            int? seasonId = ToNullableInt((object)tp.VuTrongID);
            if (seasonId is not null && !validSeasonIds.Contains(seasonId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "logistics.TransportPayment", (object)tp.ID, "SeasonId", seasonId.Value, "Referenced ref.Season does not exist in target");
                seasonId = null;
            }

            long? transportPaymentBatchId = null;
            int? paymentBatchNo = ToNullableInt((object)tp.DotThanhToanID);
            // The key is built from the already validated season, matching section 9. A payment
            // whose season was cleared can therefore still match a batch whose season was cleared,
            // through a key such as null|3.
            string batchKey = $"{seasonId?.ToString() ?? "null"}|{paymentBatchNo?.ToString() ?? "null"}";
            // A null DotThanhToanID leaves the batch reference null without a log line. A number
            // with no matching key is logged with the batch number as the value.
            if (paymentBatchNo.HasValue)
            {
                if (transportPaymentBatchIdByKey.TryGetValue(batchKey, out long mappedBatchId))
                {
                    transportPaymentBatchId = mappedBatchId;
                }
                else
                {
                    await LogInvalidReferenceAsync(invalidFkWriter, "logistics.TransportPayment", (object)tp.ID, "TransportPaymentBatchId", paymentBatchNo.Value, "Referenced logistics.TransportPaymentBatch does not exist in target");
                }
            }

            const string query = @"INSERT INTO logistics.TransportPayment
                (Id, TransportContractId, SeasonId, TransportPaymentBatchId, PaymentDate, TotalAdvanceAmount, TotalTransportAmount, Status, CreatedBy)
              VALUES
                (@Id, @TransportContractId, @SeasonId, @TransportPaymentBatchId, @PaymentDate, @TotalAdvanceAmount, @TotalTransportAmount, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                TransportContractId = EXCLUDED.TransportContractId,
                SeasonId = EXCLUDED.SeasonId,
                TransportPaymentBatchId = EXCLUDED.TransportPaymentBatchId,
                PaymentDate = EXCLUDED.PaymentDate,
                TotalAdvanceAmount = EXCLUDED.TotalAdvanceAmount,
                TotalTransportAmount = EXCLUDED.TotalTransportAmount,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';";

            var param = new
            {
                Id = tp.ID,
                TransportContractId = transportContractId,
                SeasonId = seasonId,
                TransportPaymentBatchId = transportPaymentBatchId,
                PaymentDate = tp.NgayThanhToan,
                TotalAdvanceAmount = tp.TongTienTamUng,
                TotalTransportAmount = tp.TongTienVanChuyen,
                Status = 1
            };

            await pgsqlConnection.ExecuteAsync(query, param);
            migratedTransportPaymentCount++;
        }

        Console.WriteLine($"Migrated {migratedTransportPaymentCount} transport payments.");
        // 11. GeneralTransportRate
        Console.WriteLine("Migrating General Transport Rates...");
        // General transport rates refer to a staging yard and a season, and both are checked only
        // against the target.
        var generalTransportRates = await mssqlConnection.QueryAsync(@"
        SELECT ID, Ten, NgayGioApDung, NgayGioHetHan, DonGiaCu, DonGia, GiaTriTangGiam, VuTrongID, BaiTapKetID, Dot, SelectedValue
        FROM tbl_GiaVanChuyen");

        int migratedGeneralTransportRateCount = 0;
        foreach (var gtr in generalTransportRates)
        {
            int? stagingYardId = ToNullableInt((object)gtr.BaiTapKetID);
            // BaiTapKetID is checked against the staging yard ids reloaded after section 1, with
            // no legacy-side filter.
            if (stagingYardId is not null && !validStagingYardIds.Contains(stagingYardId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "logistics.GeneralTransportRate", (object)gtr.ID, "StagingYardId", stagingYardId.Value, "Referenced logistics.StagingYard does not exist in target");
                stagingYardId = null;
            }

            int? seasonId = ToNullableInt((object)gtr.VuTrongID);
            if (seasonId is not null && !validSeasonIds.Contains(seasonId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "logistics.GeneralTransportRate", (object)gtr.ID, "SeasonId", seasonId.Value, "Referenced ref.Season does not exist in target");
                seasonId = null;
            }

            const string query = @"INSERT INTO logistics.GeneralTransportRate
                (Id, Name, SeasonId, StagingYardId, ApplyBatchNo, EffectiveFrom, ExpiresAt, PreviousRate, Rate, AdjustmentValue, SelectionValue, Status, CreatedBy)
              VALUES
                (@Id, @Name, @SeasonId, @StagingYardId, @ApplyBatchNo, @EffectiveFrom, @ExpiresAt, @PreviousRate, @Rate, @AdjustmentValue, @SelectionValue, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                Name = EXCLUDED.Name,
                SeasonId = EXCLUDED.SeasonId,
                StagingYardId = EXCLUDED.StagingYardId,
                ApplyBatchNo = EXCLUDED.ApplyBatchNo,
                EffectiveFrom = EXCLUDED.EffectiveFrom,
                ExpiresAt = EXCLUDED.ExpiresAt,
                PreviousRate = EXCLUDED.PreviousRate,
                Rate = EXCLUDED.Rate,
                AdjustmentValue = EXCLUDED.AdjustmentValue,
                SelectionValue = EXCLUDED.SelectionValue,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';";

            // Dot becomes ApplyBatchNo through ToNullableInt, and SelectedValue is passed through
            // UnixTimeToLong before being stored as SelectionValue.
            var param = new
            {
                Id = gtr.ID,
                Name = gtr.Ten,
                SeasonId = seasonId,
                StagingYardId = stagingYardId,
                ApplyBatchNo = ToNullableInt((object)gtr.Dot),
                EffectiveFrom = gtr.NgayGioApDung,
                ExpiresAt = gtr.NgayGioHetHan,
                PreviousRate = gtr.DonGiaCu,
                Rate = gtr.DonGia,
                AdjustmentValue = gtr.GiaTriTangGiam,
                SelectionValue = UnixTimeToLong((object)gtr.SelectedValue),
                Status = 1
            };

            await pgsqlConnection.ExecuteAsync(query, param);
            migratedGeneralTransportRateCount++;
        }

        Console.WriteLine($"Migrated {migratedGeneralTransportRateCount} general transport rates.");
        // 12. TransportAdvanceReturn
        Console.WriteLine("Migrating Transport Advance Returns...");
        // Advance returns refer to a contract, a vehicle and a season, and each is checked only
        // against the target.
        var transportAdvanceReturns = await mssqlConnection.QueryAsync(@"
        SELECT ID, HopDongVanChuyenID, XeID, SoTien, NgayNhap, SoChungTu, VuTrongID, GhiChu, Status
        FROM tbl_HoanUngVanChuyen");

        int migratedTransportAdvanceReturnCount = 0;
        foreach (var advanceReturn in transportAdvanceReturns)
        {
            int? transportContractId = ToNullableInt((object)advanceReturn.HopDongVanChuyenID);
            if (transportContractId is not null && !validTransportContractIds.Contains(transportContractId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "logistics.TransportAdvanceReturn", (object)advanceReturn.ID, "TransportContractId", transportContractId.Value, "Referenced logistics.TransportContract does not exist in target");
                transportContractId = null;
            }

            int? vehicleId = ToNullableInt((object)advanceReturn.XeID);
            if (vehicleId is not null && !validVehicleIds.Contains(vehicleId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "logistics.TransportAdvanceReturn", (object)advanceReturn.ID, "VehicleId", vehicleId.Value, "Referenced logistics.Vehicle does not exist in target");
                vehicleId = null;
            }

            int? seasonId = ToNullableInt((object)advanceReturn.VuTrongID);
            if (seasonId is not null && !validSeasonIds.Contains(seasonId.Value))
            {
                await LogInvalidReferenceAsync(invalidFkWriter, "logistics.TransportAdvanceReturn", (object)advanceReturn.ID, "SeasonId", seasonId.Value, "Referenced ref.Season does not exist in target");
                seasonId = null;
            }

            const string query = @"INSERT INTO logistics.TransportAdvanceReturn
                (Id, TransportContractId, VehicleId, SeasonId, Amount, ReceivedDate, VoucherNo, Description, Status, CreatedBy)
              VALUES
                (@Id, @TransportContractId, @VehicleId, @SeasonId, @Amount, @ReceivedDate, @VoucherNo, @Description, @Status, 'DataMigrator-v1')
              ON CONFLICT (Id) DO UPDATE SET
                TransportContractId = EXCLUDED.TransportContractId,
                VehicleId = EXCLUDED.VehicleId,
                SeasonId = EXCLUDED.SeasonId,
                Amount = EXCLUDED.Amount,
                ReceivedDate = EXCLUDED.ReceivedDate,
                VoucherNo = EXCLUDED.VoucherNo,
                Description = EXCLUDED.Description,
                Status = EXCLUDED.Status,
                UpdatedAt = NOW(),
                UpdatedBy = 'DataMigrator-v1';";

            // As in section 8, Status is copied from the legacy row and falls back to 1 only when
            // it is null.
            var param = new
            {
                Id = advanceReturn.ID,
                TransportContractId = transportContractId,
                VehicleId = vehicleId,
                SeasonId = seasonId,
                Amount = advanceReturn.SoTien,
                ReceivedDate = advanceReturn.NgayNhap,
                VoucherNo = advanceReturn.SoChungTu,
                Description = advanceReturn.GhiChu,
                Status = ToNullableInt((object)advanceReturn.Status) ?? 1
            };

            // Like the other non-batched sections, each return autocommits on its own, so an error
            // leaves the earlier rows of this and every previous section in place.
            await pgsqlConnection.ExecuteAsync(query, param);
            migratedTransportAdvanceReturnCount++;
        }

        Console.WriteLine($"Migrated {migratedTransportAdvanceReturnCount} transport advance returns.");
    }
}
