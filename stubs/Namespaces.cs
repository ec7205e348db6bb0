// 本体プログラムのスタンドイン：プラグインが using で名前を挙げるだけの名前空間。中身は使われていない。
// 空の名前空間は他のアセンブリから見えないので、それぞれに中身の無いクラスを１つ置く。
namespace mm40User { internal static class 名前空間 { } }
namespace mm40クラス群 { internal static class 名前空間 { } }
namespace mm50Toolbox { internal static class 名前空間 { } }
namespace mm50Plugins { internal static class 名前空間 { } }
