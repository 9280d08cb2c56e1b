/*
 * Holds the grade-5 textbook contents as two static arrays: 12 topics and 75 lessons. Curriculum
 * wraps them into the Book registered for grade 5, and Book stores these same array instances.
 * Each lesson's Topic value names a topic's No, and each topic carries semester 1 or 2. Get here
 * goes back through Curriculum, so it reads the same data as Curriculum.Get(5).
 */
namespace HocTruocChoi.Shared;

public static class Toan5
{
    /// <summary>
    /// Curriculum.Get(5) returns the grade-5 book, and Book.Get accepts 1..75 and returns
    /// Lessons[no − 1]. Example: 7 returns lesson 7, in topic 1. Both 0 and 76 return null instead
    /// of throwing.
    /// </summary>
    public static Lesson? Get(int no) => Curriculum.Get(5).Get(no);


    /// <summary>
    /// Topic numbers run 1 to 12 in array order. Topics 1 to 6 belong to semester 1 and topics 7 to
    /// 12 to semester 2. Book only exposes this array, so adding a topic means giving it the next
    /// number and pointing the relevant lessons' Topic at it.
    /// </summary>
    public static readonly LessonTopic[] Topics =
    [
        new(1, "Ôn tập và bổ sung", 1),
        new(2, "Số thập phân", 1),
        new(3, "Một số đơn vị đo diện tích", 1),
        new(4, "Các phép tính với số thập phân", 1),
        new(5, "Một số hình phẳng. Chu vi và diện tích", 1),
        new(6, "Ôn tập học kì 1", 1),
        new(7, "Tỉ số và các bài toán liên quan", 2),
        new(8, "Thể tích. Đơn vị đo thể tích", 2),
        new(9, "Diện tích và thể tích của một số hình khối", 2),
        new(10, "Số đo thời gian, vận tốc. Các bài toán liên quan đến chuyển động đều", 2),
        new(11, "Một số yếu tố thống kê và xác suất", 2),
        new(12, "Ôn tập cuối năm", 2),
    ];
    /// <summary>
    /// Order is load-bearing: Book.Get reads position no − 1, so the element at index i must have
    /// No equal to i + 1. The list runs 1 to 75 without gaps. Inserting a lesson in the middle
    /// means renumbering every later entry, or Get would return a lesson whose No differs from the
    /// one asked for. Clamp and PlanLessons also bound lesson numbers by the array length, 75 here.
    /// Topic values never decrease down the list, so each topic's lessons form one contiguous run.
    /// </summary>
    public static readonly Lesson[] Lessons =
    [
        new(1, 1, "Ôn tập số tự nhiên"),
        new(2, 1, "Ôn tập các phép tính với số tự nhiên"),
        new(3, 1, "Ôn tập phân số"),
        new(4, 1, "Phân số thập phân"),
        new(5, 1, "Ôn tập các phép tính với phân số"),
        new(6, 1, "Cộng, trừ hai phân số khác mẫu số"),
        new(7, 1, "Hỗn số"),
        new(8, 1, "Ôn tập hình học và đo lường"),
        new(9, 1, "Luyện tập chung"),
        new(10, 2, "Khái niệm số thập phân"),
        new(11, 2, "So sánh các số thập phân"),
        new(12, 2, "Viết số đo đại lượng dưới dạng số thập phân"),
        new(13, 2, "Làm tròn số thập phân"),
        new(14, 2, "Luyện tập chung"),
        new(15, 3, "Ki-lô-mét vuông. Héc-ta"),
        new(16, 3, "Các đơn vị đo diện tích"),
        new(17, 3, "Thực hành và trải nghiệm với một số đơn vị đo đại lượng"),
        new(18, 3, "Luyện tập chung"),
        new(19, 4, "Phép cộng số thập phân"),
        new(20, 4, "Phép trừ số thập phân"),
        new(21, 4, "Phép nhân số thập phân"),
        new(22, 4, "Phép chia số thập phân"),
        new(23, 4, "Nhân, chia số thập phân với 10; 100; 1 000; ... hoặc 0,1; 0,01; 0,001; ..."),
        new(24, 4, "Luyện tập chung"),
        new(25, 5, "Hình tam giác. Diện tích hình tam giác"),
        new(26, 5, "Hình thang. Diện tích hình thang"),
        new(27, 5, "Đường tròn. Chu vi và diện tích hình tròn"),
        new(28, 5, "Thực hành và trải nghiệm đo, vẽ, lắp ghép, tạo hình"),
        new(29, 5, "Luyện tập chung"),
        new(30, 6, "Ôn tập số thập phân"),
        new(31, 6, "Ôn tập các phép tính với số thập phân"),
        new(32, 6, "Ôn tập một số hình phẳng"),
        new(33, 6, "Ôn tập diện tích, chu vi một số hình phẳng"),
        new(34, 6, "Ôn tập đo lường"),
        new(35, 6, "Ôn tập chung"),
        new(36, 7, "Tỉ số. Tỉ số phần trăm"),
        new(37, 7, "Tỉ lệ bản đồ và ứng dụng"),
        new(38, 7, "Tìm hai số khi biết tổng và tỉ số của hai số đó"),
        new(39, 7, "Tìm hai số khi biết hiệu và tỉ số của hai số đó"),
        new(40, 7, "Tìm tỉ số phần trăm của hai số"),
        new(41, 7, "Tìm giá trị phần trăm của một số"),
        new(42, 7, "Máy tính cầm tay"),
        new(43, 7, "Thực hành và trải nghiệm sử dụng máy tính cầm tay"),
        new(44, 7, "Luyện tập chung"),
        new(45, 8, "Thể tích của một hình"),
        new(46, 8, "Xăng-ti-mét khối. Đề-xi-mét khối"),
        new(47, 8, "Mét khối"),
        new(48, 8, "Luyện tập chung"),
        new(49, 9, "Hình khai triển của hình lập phương, hình hộp chữ nhật và hình trụ"),
        new(50, 9, "Diện tích xung quanh và diện tích toàn phần của hình hộp chữ nhật"),
        new(51, 9, "Diện tích xung quanh và diện tích toàn phần của hình lập phương"),
        new(52, 9, "Thể tích của hình hộp chữ nhật"),
        new(53, 9, "Thể tích của hình lập phương"),
        new(54, 9, "Thực hành tính toán và ước lượng thể tích một số hình khối"),
        new(55, 9, "Luyện tập chung"),
        new(56, 10, "Các đơn vị đo thời gian"),
        new(57, 10, "Cộng, trừ số đo thời gian"),
        new(58, 10, "Nhân, chia số đo thời gian với một số"),
        new(59, 10, "Vận tốc của một chuyển động đều"),
        new(60, 10, "Quãng đường, thời gian của một chuyển động đều"),
        new(61, 10, "Thực hành tính toán và ước lượng về vận tốc, quãng đường, thời gian trong chuyển động đều"),
        new(62, 10, "Luyện tập chung"),
        new(63, 11, "Thu thập, phân loại, sắp xếp các số liệu"),
        new(64, 11, "Biểu đồ hình quạt tròn"),
        new(65, 11, "Tỉ số của số lần lặp lại một sự kiện so với tổng số lần thực hiện"),
        new(66, 11, "Thực hành và trải nghiệm thu thập, phân tích, biểu diễn các số liệu thống kê"),
        new(67, 11, "Luyện tập chung"),
        new(68, 12, "Ôn tập số tự nhiên, phân số, số thập phân"),
        new(69, 12, "Ôn tập các phép tính với số tự nhiên, phân số, số thập phân"),
        new(70, 12, "Ôn tập tỉ số, tỉ số phần trăm"),
        new(71, 12, "Ôn tập hình học"),
        new(72, 12, "Ôn tập đo lường"),
        new(73, 12, "Ôn tập toán chuyển động đều"),
        new(74, 12, "Ôn tập một số yếu tố thống kê và xác suất"),
        new(75, 12, "Ôn tập chung"),
    ];
}
