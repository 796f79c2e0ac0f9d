-- Legacy SQL Server tables that the stages read, for the SQL Server stand-in
-- (stubs/LegacySqlServer), which creates them in a new SQLite file. Only the columns that the
-- queries in src/ select or join on, spelled as those queries spell them, in types that SQLite
-- and SQL Server both accept.

CREATE TABLE KCS_EpMia (
    ID int PRIMARY KEY,
    KCS_NghiemThuMia_ID int,
    TinhTrangMiaEpID int,
    ThoiGianEp datetime,
    CaEp int,
    NhanVienXuongMiaID int,
    CreatedDate datetime,
    TapChatGoc decimal(18,4),
    TapChatDieuChinh decimal(18,4),
    ThoiGianNhap datetime,
    TrangThaiMiaEp nvarchar(100),
    CaNhap int,
    MaSo nvarchar(100),
    NgayQuaCan datetime,
    TramID int,
    BienSoXe nvarchar(100)
);

CREATE TABLE KCS_NghiemThuMia (
    ID int PRIMARY KEY,
    tbl_NhapMia_ID int,
    MaSo nvarchar(100),
    NgayQuaCan datetime,
    TramID int,
    BienSoXe nvarchar(100),
    TapChatGoc decimal(18,4),
    TapChatDieuChinh decimal(18,4),
    TrongLuongMiaXoi decimal(18,4),
    TrongLuongMiaSach decimal(18,4),
    CaNhap int,
    GiongMiaID int,
    TinhTrang int,
    ThoiGianChay datetime,
    MiaEp int,
    MaSoLuuBai nvarchar(100),
    SoLuongBanh int,
    NguoiNhapID int,
    ThoiGianNhap datetime,
    TrangThaiEp int
);

CREATE TABLE KCS_PhanTich (
    ID int PRIMARY KEY,
    KCS_EpMia_ID int,
    Pol decimal(18,4),
    Brix decimal(18,4),
    Scale nvarchar(100),
    PE decimal(18,4),
    TC decimal(18,4),
    F decimal(18,4),
    CCS decimal(18,4),
    NgayGioPhanTich datetime,
    CaPhanTich int,
    NguoiPhanTich int
);

CREATE TABLE KCS_TinhTrangMia (
    Id int PRIMARY KEY,
    Ten nvarchar(100),
    TrangThai nvarchar(100)
);

CREATE TABLE tbl_BaiTapKet (
    ID int PRIMARY KEY,
    TenBai nvarchar(100),
    DonGia decimal(18,4),
    ThonID int,
    KhoangCach decimal(18,4),
    MaBai nvarchar(100),
    XaID int,
    CanBoNongVuID int,
    NgayApDung datetime,
    GhiChu nvarchar(500)
);

CREATE TABLE tbl_BaiTapKetVatTu (
    ID int PRIMARY KEY,
    TenBai nvarchar(100),
    ThonID int,
    XaID int,
    KhoangCach decimal(18,4),
    DonGia decimal(18,4),
    GhiChu nvarchar(500),
    CanBoNongVuID int,
    NgayApDung datetime,
    QuocLo nvarchar(100),
    NoiDong nvarchar(100),
    Vung nvarchar(100)
);

CREATE TABLE tbl_BaiTapKet_GiaCuoc (
    ID int PRIMARY KEY,
    NgayApDung datetime,
    DonGia decimal(18,4),
    DotApDung int,
    BaiTapKetID int,
    VuTrongID int,
    DonGiaVanChuyenVatTu decimal(18,4),
    NgayAD_GiaVC_VT datetime,
    TangGiam decimal(18,4)
);

CREATE TABLE tbl_BaiTapKet_GiaCuocVatTu (
    ID int PRIMARY KEY,
    NgayApDung datetime,
    DonGia decimal(18,4),
    DotApDung int,
    BaiTapKetID int,
    VuTrongID int,
    GhiChu nvarchar(500)
);

CREATE TABLE tbl_Brix_g_CCS (
    Brix decimal(18,4),
    g decimal(18,4)
);

CREATE TABLE tbl_CCS (
    ID int PRIMARY KEY,
    IDMia int,
    MaSoPhanTichCCS nvarchar(100),
    SoThe nvarchar(100),
    XoMia decimal(18,4),
    Pol decimal(18,4),
    Brix decimal(18,4),
    AP decimal(18,4),
    gBrix decimal(18,4),
    Purity decimal(18,4),
    HSDC decimal(18,4),
    CCS decimal(18,4),
    C decimal(18,4),
    Gio_Pol datetime,
    Gio_Brix datetime,
    NgayGioXuongMau datetime,
    NgayGioCCS datetime,
    NguoiPhanTich nvarchar(100),
    CachLy int,
    PolRead decimal(18,4),
    GocDo nvarchar(100),
    VuTrongID int,
    NgayGioLayMau datetime,
    NgayGioKetThucLayMau datetime,
    UserID int,
    TrangThai int,
    Orginal varbinary(8000),
    MiaEpDau int,
    NgayGioGiuLaiCCS datetime,
    NgayGioDuyetCCS datetime,
    NgayGioThongBaoCCS datetime,
    PolA decimal(18,4),
    PolP decimal(18,4),
    PolCCS decimal(18,4),
    BrixCCS decimal(18,4)
);

CREATE TABLE tbl_DanhMucCanBoNongVu (
    ID int PRIMARY KEY
);

CREATE TABLE tbl_DanhMucVatTu (
    ID int PRIMARY KEY,
    DanhMucDauTuID int,
    Ma nvarchar(100),
    Ten nvarchar(100),
    DonViTinh nvarchar(100),
    HinhThucDauTu int,
    ApDungNhieu int,
    ThuTu int,
    LaiSuat decimal(18,4),
    IsActive int,
    PhanTramGiaVanChuyen decimal(18,4),
    DonGia decimal(18,4)
);

CREATE TABLE tbl_DauTu (
    ID int PRIMARY KEY
);

CREATE TABLE tbl_DonViCungUngVatTu (
    ID int PRIMARY KEY,
    MaNhaCC nvarchar(100),
    Ten nvarchar(100),
    DienThoai nvarchar(100),
    Fax nvarchar(100),
    DiaChi nvarchar(500),
    GhiChu nvarchar(500),
    UuTienTruNo int
);

CREATE TABLE tbl_DotTTVanChuyen (
    DotTT int,
    Ngay datetime,
    VuTrongID int
);

CREATE TABLE tbl_GiaVanChuyen (
    ID int PRIMARY KEY,
    Ten nvarchar(100),
    NgayGioApDung datetime,
    NgayGioHetHan datetime,
    DonGiaCu decimal(18,4),
    DonGia decimal(18,4),
    GiaTriTangGiam decimal(18,4),
    VuTrongID int,
    BaiTapKetID int,
    Dot int,
    SelectedValue datetime
);

CREATE TABLE tbl_GiongMia (
    ID int PRIMARY KEY
);

CREATE TABLE tbl_HangHoa (
    ID int PRIMARY KEY,
    MaHang nvarchar(100),
    TenHang nvarchar(100),
    IsSugar int,
    BaoBiTieuChuan decimal(18,4),
    DoMau nvarchar(100)
);

CREATE TABLE tbl_HienTrangGiaoThong (
    ID int PRIMARY KEY
);

CREATE TABLE tbl_HoanUngVanChuyen (
    ID int PRIMARY KEY,
    HopDongVanChuyenID int,
    XeID int,
    SoTien decimal(18,4),
    NgayNhap datetime,
    SoChungTu nvarchar(100),
    VuTrongID int,
    GhiChu nvarchar(500),
    Status int
);

CREATE TABLE tbl_HopDong (
    ID int PRIMARY KEY
);

CREATE TABLE tbl_HopDongVanChuyen (
    ID int PRIMARY KEY,
    TenChuHopDong nvarchar(100),
    NgayHopDong datetime,
    DienThoai nvarchar(100),
    DiaChi nvarchar(500),
    GhiChu nvarchar(500),
    MaHopDong nvarchar(100),
    CumID int,
    VuTrongID int,
    CMT nvarchar(100),
    SoTKNganHang nvarchar(100),
    MaSoThue nvarchar(100),
    DaChuyenVu int,
    NgayCapCMT datetime,
    NoiCap nvarchar(100),
    NguyenQuan nvarchar(100),
    MuaTaiBanCan int
);

CREATE TABLE tbl_KeHoachSanLuong (
    ID int PRIMARY KEY,
    VuTrongID int,
    NgayKeHoach datetime,
    ThoiGianBatDau datetime,
    ThoiGianKetThuc datetime,
    AddBy nvarchar(100),
    DateAdd datetime,
    ModifyBy nvarchar(100),
    DateModify datetime,
    KhongChe int
);

CREATE TABLE tbl_KeHoachSanLuong_ChiTiet (
    ID int PRIMARY KEY,
    VuTrongID int,
    KeHoachID int,
    VungNguyenLieuID int,
    CBDBID int,
    XaID int,
    SoChuyen int,
    SanLuong decimal(18,4)
);

CREATE TABLE tbl_LoaiDat (
    ID int PRIMARY KEY
);

CREATE TABLE tbl_LuongMiaKeHoach (
    ID int PRIMARY KEY,
    HopDongID int,
    XaID int,
    TramID int,
    LuongNhapKeHoach int,
    NgayMia datetime
);

CREATE TABLE tbl_MucDichTrong (
    ID int PRIMARY KEY
);

CREATE TABLE tbl_NgayMia (
    NgayMia datetime,
    MaCan int
);

CREATE TABLE tbl_NhanVatTu (
    ID int PRIMARY KEY,
    HopDongID int,
    XuatVatTuID int,
    SoLuong decimal(18,4),
    SoLuongThuc decimal(18,4),
    DonGia decimal(18,4),
    SoTien decimal(18,4),
    LaiSuat decimal(18,4),
    NgayTinhLai datetime,
    Dot int,
    VuTrongID int,
    NgayNhan datetime,
    CreateBy int,
    ModifyBy int,
    DateModify datetime,
    GhiChu nvarchar(500),
    BaiTapKetID int,
    DonGiaVanChuyen decimal(18,4),
    TienVanChuyen decimal(18,4),
    CanBoNongVuID int,
    DaChuyenDauTu int,
    NguoiChuyen nvarchar(100),
    NgayChuyen datetime,
    ChuyenNo int,
    NguoiChuyenNo nvarchar(100),
    NgayChuyenNo datetime,
    NguoiNhanBanDau nvarchar(100),
    DauTuID int
);

CREATE TABLE tbl_NhapMia (
    ID int PRIMARY KEY
);

CREATE TABLE tbl_NoiDungChamSoc (
    ID int PRIMARY KEY,
    Ten nvarchar(100)
);

CREATE TABLE tbl_NoiTamUngVatTu (
    ID int PRIMARY KEY,
    Ten nvarchar(100),
    GhiChu nvarchar(500)
);

CREATE TABLE tbl_PhanLoaiHangHoa (
    ID int PRIMARY KEY,
    Ten nvarchar(100)
);

CREATE TABLE tbl_PheCanh (
    ID int PRIMARY KEY,
    LyDoPheCanh nvarchar(100),
    GhiChu nvarchar(500)
);

CREATE TABLE tbl_RaTioCCS (
    ID int PRIMARY KEY,
    CCSTu decimal(18,4),
    CCSDen decimal(18,4),
    RaTio decimal(18,4)
);

CREATE TABLE tbl_ThanhToanVanChuyen (
    ID int PRIMARY KEY,
    HopDongVanChuyenID int,
    TongTienTamUng decimal(18,4),
    TongTienVanChuyen decimal(18,4),
    NgayThanhToan datetime,
    VuTrongID int,
    DotThanhToanID int
);

CREATE TABLE tbl_Thon (
    ID int PRIMARY KEY
);

CREATE TABLE tbl_ThonNangSuatDuKienApDung (
    ID int PRIMARY KEY,
    NgayThucHien datetime,
    NangSuatDuKien decimal(18,4),
    ThonID int,
    VuTrongID int
);

CREATE TABLE tbl_ThuaRuong (
    ID int PRIMARY KEY,
    HopDongID int,
    ThonID int,
    MaThuaRuong nvarchar(100),
    SoHieuKeUoc nvarchar(100),
    DienTich decimal(18,4),
    TramNongVuID int,
    KieuTrongID int,
    HienTrangGiaoThong int,
    MucDichID int,
    RaiVuID int,
    CanBoNongVuID int,
    NgayTrong datetime,
    NangSuatDuKien decimal(18,4),
    SanLuongDuKien decimal(18,4),
    TrangThai int,
    SoBanDieuTra nvarchar(100),
    NgayThuHoachDuKien datetime,
    XuDong nvarchar(100),
    DienTichDangKy decimal(18,4),
    NangSuatDangKy decimal(18,4),
    SanLuongDangKy decimal(18,4),
    TinhTrang int,
    SoPhieuChat int,
    PheCanhID int,
    NangSuatDuKien1 decimal(18,4),
    SanLuongDuKien1 decimal(18,4),
    DienTichPheCanh decimal(18,4),
    DienTichChatGiong decimal(18,4),
    SanLuongChatGiong decimal(18,4),
    NangSuatChatGiong decimal(18,4),
    DienTichDuKienChatGiong decimal(18,4),
    TrangThaiDangKy int,
    ThoiGianDangKy datetime,
    XuDongDangKy nvarchar(100),
    NoteModify nvarchar(500),
    NguyenNhanphecanh nvarchar(500),
    LoaiDatDangKyID int,
    GiongMiaDangKyID int,
    KieuTrongDangKyID int,
    DuongVanChuyenID int,
    BaiTapKetID int,
    GiongMiaID int,
    LoaiDatID int,
    VuTrongID int
);

CREATE TABLE tbl_TinhTrangThuaRuong (
    ID int PRIMARY KEY,
    Ten nvarchar(100)
);

CREATE TABLE tbl_TrangThaiDuyetThuaRuong (
    ID int PRIMARY KEY,
    Ten nvarchar(100)
);

CREATE TABLE tbl_TyLeMiaXo (
    TyLe decimal(18,4),
    HeSo decimal(18,4),
    HeSoPL decimal(18,4),
    TrongLuongKeo int,
    CanhBaoEpBai int,
    K int,
    MC int,
    TGLayMau int,
    TGXuLyMau int,
    TGXuongMau int,
    CCSCao decimal(18,4),
    CCSThap decimal(18,4),
    OngDo int,
    ReSetTTC int,
    TrongLuongXeMia int,
    KhuyetTTC nvarchar(100),
    ThoiGianToiThieu int
);

CREATE TABLE tbl_UngVatTuVanChuyen (
    ID int PRIMARY KEY,
    HopDongVanChuyenID int,
    XeID int,
    VatTuID int,
    SoLuong decimal(18,4),
    DonGia decimal(18,4),
    NgayUng datetime,
    SoChungTu nvarchar(100),
    DaThanhToan int,
    VuTrongID int,
    SoTien decimal(18,4),
    GhiChu nvarchar(500),
    NoiTamUngVatTuID int,
    BangChu nvarchar(500),
    Status int
);

CREATE TABLE tbl_VatTu (
    ID int PRIMARY KEY,
    TenVT nvarchar(100),
    SoXe nvarchar(100),
    NgayCan datetime,
    GioCan datetime,
    GioCanRa datetime,
    DonViTinh nvarchar(100),
    TrongLuongVao decimal(18,4),
    TrongLuongRa decimal(18,4),
    TrongLuongVT decimal(18,4)
);

CREATE TABLE tbl_VatTuVanChuyen (
    ID int PRIMARY KEY,
    Ten nvarchar(100),
    DonViTinh nvarchar(100),
    GhiChu nvarchar(500),
    TienMat int,
    MaVatTu nvarchar(100)
);

CREATE TABLE tbl_VuTrong (
    ID int PRIMARY KEY
);

CREATE TABLE tbl_Xa (
    ID int PRIMARY KEY
);

CREATE TABLE tbl_XeVanChuyen (
    ID int PRIMARY KEY,
    SoXe nvarchar(100),
    TenLaiXe nvarchar(100),
    LoaiXe nvarchar(100),
    TrongTai decimal(18,4),
    GhiChu nvarchar(500),
    HopDongVanChuyenID int,
    MaSoXe nvarchar(100),
    VuTrongID int
);

CREATE TABLE tbl_XuatVatTu (
    ID int PRIMARY KEY,
    SoPhieu int,
    NgayLapPhieu datetime,
    CanBoNongVuID int,
    XeID int,
    SoXeThueNgoai nvarchar(100),
    SoLuongCap decimal(18,4),
    TongTrongLuong decimal(18,4),
    TrongLuongXe decimal(18,4),
    TrongLuong decimal(18,4),
    DonGia decimal(18,4),
    ThanhTien decimal(18,4),
    DonGiaVanChuyen decimal(18,4),
    TienVanChuyen decimal(18,4),
    NgayVao datetime,
    NgayRa datetime,
    VatTuID int,
    TrongLuongHoaDon decimal(18,4),
    PhanTramKhauTruTrongLuong decimal(18,4),
    DaCan int,
    VuTrongID int,
    BaiTapKetID int,
    TachTuPhieu int,
    NguoiTach nvarchar(100),
    AddBy nvarchar(100),
    DateAdd datetime,
    ModifyBy nvarchar(100),
    DateModify datetime,
    CoTinhCuoc int,
    TrongLuongThucTe decimal(18,4),
    PhanTramGiaVanChuyenMia decimal(18,4),
    GhiChu nvarchar(500)
);
