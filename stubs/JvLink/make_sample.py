#!/usr/bin/env python3
"""Writes the sample JV-Data for the JV-Link stand-in (JvLinkStandIn.cs) into stubs/JvLink/sample/.

Layout: sample/<data spec>/<kind 2><kubun 1><save 1><yyyyMMddHHmmss>.jvd, fixed-length cp932 records
ending in CRLF, each value at the byte position JVData_Struct (or the record's parser) reads.
Everything is made up (people, horses, races) but consistent: the runners' horses, jockeys, trainers,
owners and breeders are in the masters, payouts follow the results and the final odds.

  * run days 2026-11-28/29 (東京・京都): RA/SE with results, HR, O1-O6 (O6 for the Japan Cup only)
  * day ahead 2026-12-05/06 (中山・中京): TK (11/29), RA/SE entries in a RACE file of 2026-12-03 12:00
  * masters, bloodlines, training, sales, name origins, course info, mining
  * real-time set for 2026-12-05: 0B15, 0B30 (O6 for one race), 0B11, 0B14, 0B13, 0B17

python3 make_sample.py [--setup-only]   (--setup-only leaves out the 12/03 RACE files, so that an
incremental fetch after setup has something newer to pick up once they are written)
Python 3, standard library only; deterministic.
"""
import itertools
import os
import random
import shutil
import sys
import unicodedata

HERE = os.path.dirname(os.path.abspath(__file__))
OUT = os.path.join(HERE, 'sample')
R = random.Random(20261129)

LEN = dict(RA=1272, SE=555, HR=719, O1=962, O2=2042, O3=2654, O4=4031, O5=12293, O6=83285, TK=21657,
           UM=1609, KS=4173, CH=3862, BN=477, BR=545, HN=245, BT=6887, HS=200, HY=123, CS=6829,
           DM=303, TM=141, HC=60, WC=105, WH=847, WE=42, AV=78, JC=161, TC=45, CC=50)

# 全角カナ → 半角カナ（半角カナ欄用）
_HALF = {}
for _c in range(0xFF66, 0xFF9E):
    _h = chr(_c)
    _HALF[unicodedata.normalize('NFKC', _h)] = _h
    for _m in ('\uff9e', '\uff9f'):
        _f = unicodedata.normalize('NFKC', _h + _m)
        if len(_f) == 1:
            _HALF[_f] = _h + _m


def half(s):
    return ''.join(_HALF.get(c, ' ' if c == '\u3000' else c) for c in s)


class Rec:
    """固定長レコード。位置は仕様書どおり 1 始まり、空白埋め（全角文字の欄は全角空白）、末尾 CRLF。"""

    def __init__(self, kind, kubun, made):
        n = LEN[kind]
        self.kind = kind
        self.b = bytearray(b' ' * n)
        self.b[n - 2:] = b'\r\n'
        self.put(1, 2, kind).put(3, 1, kubun).put(4, 8, made)

    def put(self, pos, length, value):
        s = str(value).zfill(length) if isinstance(value, int) else str(value)
        data = s.encode('cp932')
        assert len(data) <= length, (self.kind, pos, length, s)
        pad = length - len(data)
        filler = ('\u3000'.encode('cp932') * (pad // 2) + b' ' * (pad % 2)) if len(data) > len(s) else b' ' * pad
        assert pos - 1 + length <= len(self.b) - 2, (self.kind, pos, length)
        self.b[pos - 1:pos - 1 + length] = data + filler
        return self

    def zeros(self, pos, length, count=1):
        for i in range(count):
            self.put(pos + i * length, length, 0)
        return self


# ───────── 人・団体（すべて架空） ─────────
FAMILY = [('佐倉', 'サクラ', 'Sakura'), ('高瀬', 'タカセ', 'Takase'), ('森岡', 'モリオカ', 'Morioka'),
          ('川嶋', 'カワシマ', 'Kawashima'), ('松尾', 'マツオ', 'Matsuo'), ('石原', 'イシハラ', 'Ishihara'),
          ('村瀬', 'ムラセ', 'Murase'), ('野口', 'ノグチ', 'Noguchi'), ('三浦', 'ミウラ', 'Miura'),
          ('原田', 'ハラダ', 'Harada'), ('菅野', 'カンノ', 'Kanno'), ('浜田', 'ハマダ', 'Hamada'),
          ('久保', 'クボ', 'Kubo'), ('杉本', 'スギモト', 'Sugimoto'), ('今井', 'イマイ', 'Imai'),
          ('藤田', 'フジタ', 'Fujita'), ('上野', 'ウエノ', 'Ueno'), ('岩崎', 'イワサキ', 'Iwasaki'),
          ('中西', 'ナカニシ', 'Nakanishi'), ('小山', 'コヤマ', 'Koyama'), ('秋山', 'アキヤマ', 'Akiyama'),
          ('堀内', 'ホリウチ', 'Horiuchi')]
GIVEN = [('翔太', 'ショウタ', 'Shota'), ('健一', 'ケンイチ', 'Kenichi'), ('大輔', 'ダイスケ', 'Daisuke'),
         ('亮', 'リョウ', 'Ryo'), ('拓也', 'タクヤ', 'Takuya'), ('悠真', 'ユウマ', 'Yuma'), ('誠', 'マコト', 'Makoto'),
         ('和也', 'カズヤ', 'Kazuya'), ('隆之', 'タカユキ', 'Takayuki'), ('直人', 'ナオト', 'Naoto'),
         ('美咲', 'ミサキ', 'Misaki'), ('蓮', 'レン', 'Ren'), ('浩二', 'コウジ', 'Koji'), ('修', 'オサム', 'Osamu'),
         ('智也', 'トモヤ', 'Tomoya'), ('正人', 'マサト', 'Masato'), ('陽介', 'ヨウスケ', 'Yosuke'),
         ('聡', 'サトシ', 'Satoshi'), ('圭', 'ケイ', 'Kei'), ('航', 'ワタル', 'Wataru'), ('康弘', 'ヤスヒロ', 'Yasuhiro'),
         ('秀樹', 'ヒデキ', 'Hideki')]


class Person:
    def __init__(self, i, code):
        f, g = FAMILY[i], GIVEN[(i * 7 + 3) % len(GIVEN)]
        self.code = code
        self.name = f[0] + '\u3000' + g[0]
        self.kana = f[1] + ' ' + g[1]
        self.eng = g[2] + ' ' + f[2]
        self.ryaku = f[0]
        self.female = g[0] in ('美咲',)


TRAINERS = []
for i in range(10):
    t = Person(12 + i, '01%03d' % (120 + i * 7))
    t.tozai = '1' if i < 5 else '2'
    t.birth = '%04d%02d%02d' % (1965 + i * 2, 1 + i, 10 + i)
    TRAINERS.append(t)
JOCKEYS = []
for i in range(12):
    j = Person(i, '01%03d' % (60 + i * 9))
    j.tozai = '1' if i % 2 == 0 else '2'
    j.minarai = '1' if i == 11 else '0'
    j.birth = '%04d%02d%02d' % (1985 + i, 1 + i % 12, 5 + i)
    j.stable = TRAINERS[i % 10] if i >= 9 else None
    j.skill = 1.6 - i * 0.08
    JOCKEYS.append(j)

OWNERS = [  # code, 法人格付き, 名前, カナ, 欧字, 服色
    ('281045', '（株）ミナトレーシング', 'ミナトレーシング', 'ミナトレーシング', 'Minato Racing Co. Ltd.', '青，白星散らし，青袖'),
    ('512033', '（有）ハヤテホースクラブ', 'ハヤテホースクラブ', 'ハヤテホースクラブ', 'Hayate Horse Club', '赤，白襷，赤袖'),
    ('730218', '北川　義雄', '北川　義雄', 'キタガワ ヨシオ', 'Yoshio Kitagawa', '黄，黒縦縞，袖黒一本輪'),
    ('118764', '（株）サンリットファーム', 'サンリットファーム', 'サンリットファーム', 'Sunlit Farm Co. Ltd.', '緑，白襷，白袖'),
    ('604512', '西園寺　薫', '西園寺　薫', 'サイオンジ カオル', 'Kaoru Saionji', '紫，白山形一本輪，紫袖'),
    ('333901', '（株）ブルーリーフ', 'ブルーリーフ', 'ブルーリーフ', 'Blue Leaf Co. Ltd.', '水色，桃一本輪，桃袖'),
    ('451277', '南雲　恵子', '南雲　恵子', 'ナグモ ケイコ', 'Keiko Nagumo', '白，赤菱山形，白袖赤一本輪'),
    ('902140', '（有）オーロラステーブル', 'オーロラステーブル', 'オーロラステーブル', 'Aurora Stable', '黒，黄袖'),
]
BREEDERS = [  # code, 法人格付き, 名前, カナ, 欧字, 住所
    ('00371204', '（有）北斗ファーム', '北斗ファーム', 'ホクトファーム', 'Hokuto Farm', '日高町'),
    ('00452817', '浦河ステーブル', '浦河ステーブル', 'ウラカワステーブル', 'Urakawa Stable', '浦河町'),
    ('00160933', '（株）白樺牧場', '白樺牧場', 'シラカバボクジョウ', 'Shirakaba Farm', '安平町'),
    ('00512408', '静内岬牧場', '静内岬牧場', 'シズナイミサキボクジョウ', 'Shizunai Misaki Farm', '新ひだか町'),
    ('00283365', '（有）新冠ヒルズ', '新冠ヒルズ', 'ニイカップヒルズ', 'Niikappu Hills', '新冠町'),
    ('00604127', '千歳グリーンファーム', '千歳グリーンファーム', 'チトセグリーンファーム', 'Chitose Green Farm', '千歳市'),
]

# ───────── 馬名（架空。カタカナ語の組み合わせ） ─────────
WORDS = [('ブライト', 'Bright'), ('ウインド', 'Wind'), ('スター', 'Star'), ('ローズ', 'Rose'), ('サニー', 'Sunny'),
         ('ミスト', 'Mist'), ('ノヴァ', 'Nova'), ('ルナ', 'Luna'), ('ソレイユ', 'Soleil'), ('アルマ', 'Alma'),
         ('グラン', 'Grand'), ('シルバー', 'Silver'), ('ゴールド', 'Gold'), ('レイン', 'Rain'), ('ハート', 'Heart'),
         ('フレア', 'Flare'), ('クレスト', 'Crest'), ('リーフ', 'Leaf'), ('ブルーム', 'Bloom'), ('エール', 'Ale'),
         ('ミラ', 'Mira'), ('カノン', 'Canon'), ('ティアラ', 'Tiara'), ('ライト', 'Light'), ('ウェーブ', 'Wave'),
         ('ソード', 'Sword'), ('クラウン', 'Crown'), ('ジェム', 'Gem'), ('ホープ', 'Hope'), ('ドリーム', 'Dream'),
         ('オーラ', 'Aura'), ('ベル', 'Bell'), ('リズム', 'Rhythm'), ('アロー', 'Arrow'), ('ノーブル', 'Noble'),
         ('エコー', 'Echo'), ('セイル', 'Sail'), ('フォース', 'Force'), ('ピーク', 'Peak'), ('ラヴ', 'Love')]
_used_names = set()


def horse_name():
    while True:
        a, b = R.sample(WORDS, 2)
        name = a[0] + b[0]
        if len(name) <= 9 and name not in _used_names:
            _used_names.add(name)
            return name, a[1] + ' ' + b[1]


KEIRO = ['01', '02', '03', '03', '03', '04', '04', '05', '07']  # 栗毛 栃栗毛 鹿毛 黒鹿毛 青鹿毛 芦毛
SANCHI = ['日高町', '安平町', '新ひだか町', '浦河町', '新冠町', '千歳市']

# ───────── 繁殖馬（架空）と系統 ─────────
_hn_seq = itertools.count(1)


class Breed:
    """繁殖馬。code8 は HN の 8 桁、code10 は UM・HS の 10 桁（先頭3桁の後ろに 00）。"""

    def __init__(self, name, eng, sex, year, sire=None, dam=None, keito=None):
        n = next(_hn_seq)
        self.code8 = ('110' if sex == '1' else '120') + '%05d' % (n * 37 % 100000)
        self.code10 = self.code8[:3] + '00' + self.code8[3:]
        self.name, self.eng, self.sex, self.year = name, eng, sex, year
        self.sire, self.dam, self.keito = sire, dam, keito
        self.keiro = R.choice(KEIRO)
        self.sanchi = R.choice(SANCHI)


def mare(year, sire=None):
    name, eng = horse_name()
    return Breed(name, eng, '2', year, sire=sire)


ROOTS = [('01', 'サンデーサイレンス系'), ('02', 'ミスタープロスペクター系'), ('03', 'ノーザンダンサー系'), ('04', 'ロベルト系')]
GREAT = []  # 曾祖父世代の種牡馬
for i, (kid, kname) in enumerate(ROOTS):
    n, e = horse_name()
    GREAT.append(Breed(n, e, '1', 1990 + i, keito=(kid + '01', kname)))
GRAND = []  # 祖父世代
for i in range(6):
    s = GREAT[i % 4]
    n, e = horse_name()
    GRAND.append(Breed(n, e, '1', 2001 + i, sire=s, dam=mare(1993 + i, GREAT[(i + 1) % 4]), keito=(s.keito[0] + '%02d' % (i + 1), n + '系')))
SIRES = []  # 父世代（現役種牡馬）
for i in range(8):
    s = GRAND[i % 6]
    n, e = horse_name()
    SIRES.append(Breed(n, e, '1', 2010 + i, sire=s, dam=mare(2002 + i, GRAND[(i + 2) % 6]), keito=(s.keito[0] + '%02d' % (i + 1), s.keito[1])))
BMS = GRAND + SIRES[:4]  # 母の父


def parent(node, which):
    """node の父 (F) か母 (M)。分かっていなければ架空の馬を作る。"""
    if node is None:
        return None
    if which == 'F':
        if node.sire is None:
            n, e = horse_name()
            node.sire = Breed(n, e, '1', node.year - 8)
        return node.sire
    if node.dam is None:
        node.dam = mare(node.year - 6)
    return node.dam


# ───────── 競走馬 ─────────
class Horse:
    pass


HORSES = []
_ketto_seq = {}


def new_horse(birth_year, sex=None, strength=None):
    h = Horse()
    seq = _ketto_seq.get(birth_year, 101234)
    _ketto_seq[birth_year] = seq + 211
    h.code = '%04d%06d' % (birth_year, seq)
    h.name, h.eng = horse_name()
    h.sex = sex or R.choice('11112223')
    h.keiro = R.choice(KEIRO)
    h.birth = '%04d%02d%02d' % (birth_year, R.randint(2, 5), R.randint(1, 28))
    h.year = birth_year
    h.trainer = R.choice(TRAINERS)
    h.owner = R.choice(OWNERS)
    h.breeder = R.choice(BREEDERS)
    h.sire = R.choice(SIRES)
    h.dam = mare(birth_year - R.randint(5, 12), R.choice([b for b in BMS if b not in (h.sire, h.sire.sire)]))
    h.strength = strength if strength is not None else R.uniform(0.6, 1.6)
    h.style = R.choice([1, 2, 2, 3, 3, 3, 4, 4])
    h.runs = []  # (race, rank)
    HORSES.append(h)
    return h


def ketto14(h):
    """UM の3代血統 14 頭: 父 母 父父 父母 母父 母母 父父父 父父母 父母父 父母母 母父父 母父母 母母父 母母母"""
    f, m = h.sire, h.dam
    ff, fm, mf, mm = parent(f, 'F'), parent(f, 'M'), parent(m, 'F'), parent(m, 'M')
    return [f, m, ff, fm, mf, mm] + [parent(x, w) for x in (ff, fm, mf, mm) for w in 'FM']


# ───────── レース ─────────
JO = {'05': '東京', '08': '京都', '06': '中山', '07': '中京'}
TURF = {'05': '11', '08': '17', '06': '17', '07': '11'}  # 芝 左/右
DIRT = {'05': '23', '08': '24', '06': '24', '07': '23'}
BASE_TIME = {('T', 1200): 68.3, ('T', 1400): 81.0, ('T', 1600): 93.4, ('T', 2000): 119.6, ('T', 2400): 143.8,
             ('T', 3600): 224.5, ('D', 1200): 71.6, ('D', 1400): 84.2, ('D', 1800): 111.8}
# 本題, 略称10, 略称6, グレード, 種別, 条件, 重量, 記号, 回次(N回), 1着本賞金(万円)
CLASSES = {
    '1win': ('', '', '', ' ', '13', '005', '4', 'A01', 0, 840),
    '2win': ('', '', '', ' ', '13', '010', '4', 'A01', 0, 1090),
}
JOKEN_NAME = {'005': '３歳以上１勝クラス', '010': '３歳以上２勝クラス', '016': '３歳以上３勝クラス', '999': '３歳以上オープン'}


class Race:
    pass


def race(date, jo, kai, nichi, num, hasso, surf, kyori, n, cls=None, name=None, ryaku=None, ryaku6=None, grade=' ',
         juryo='4', nkai=0, prize=None, shubetsu='13', joken='999', kigo='N01', tokunum=0):
    r = Race()
    r.date, r.jo, r.kai, r.nichi, r.num, r.hasso, r.surf, r.kyori, r.n = date, jo, kai, nichi, num, hasso, surf, kyori, n
    if cls:
        c = CLASSES[cls]
        name, ryaku, ryaku6, grade, shubetsu, joken, juryo, kigo, nkai, prize = c
    r.name, r.ryaku, r.ryaku6, r.grade, r.shubetsu, r.joken, r.juryo, r.kigo, r.nkai = \
        name, ryaku, ryaku6, grade, shubetsu, joken, juryo, kigo, nkai
    r.prize = prize * 100  # 百円
    r.tokunum = tokunum
    r.track = TURF[jo] if surf == 'T' else DIRT[jo]
    r.code = date + jo + '%02d%02d%02d' % (kai, nichi, num)
    r.two = shubetsu == '11'
    return r


RUN = [
    race('20261128', '05', 5, 9, 11, '1545', 'T', 1600, 11, name='キャピタルステークス', ryaku='キャピタルＳ', ryaku6='キャピタ', grade='L', juryo='2', prize=2400, tokunum=1101),
    race('20261128', '05', 5, 9, 12, '1625', 'D', 1400, 10, cls='2win'),
    race('20261128', '08', 5, 9, 11, '1535', 'T', 2000, 10, name='京都２歳ステークス', ryaku='京都２歳Ｓ', ryaku6='京都２歳', grade='C', juryo='3', nkai=12, prize=3900, shubetsu='11', kigo='A01', tokunum=1102),
    race('20261128', '08', 5, 9, 12, '1610', 'D', 1800, 9, cls='1win'),
    race('20261129', '05', 5, 10, 11, '1540', 'T', 2400, 12, name='ジャパンカップ', ryaku='ジャパンＣ', ryaku6='ジャパン', grade='A', juryo='4', nkai=46, prize=50000, tokunum=1103),
    race('20261129', '05', 5, 10, 12, '1625', 'T', 1400, 11, cls='2win'),
    race('20261129', '08', 5, 10, 11, '1530', 'T', 1200, 12, name='京阪杯', ryaku='京阪杯', ryaku6='京阪杯', grade='C', juryo='2', nkai=71, prize=4100, tokunum=1104),
    race('20261129', '08', 5, 10, 12, '1605', 'D', 1200, 10, cls='1win'),
]
AHEAD = [
    race('20261205', '06', 5, 1, 11, '1525', 'T', 3600, 10, name='ステイヤーズステークス', ryaku='ステイヤーズＳ', ryaku6='ステイヤ', grade='B', juryo='2', nkai=60, prize=6200, tokunum=1201),
    race('20261205', '06', 5, 1, 12, '1600', 'D', 1200, 11, cls='2win'),
    race('20261205', '07', 4, 1, 11, '1535', 'T', 2000, 12, name='中日新聞杯', ryaku='中日新聞杯', ryaku6='中日新聞', grade='C', juryo='1', nkai=62, prize=4300, tokunum=1202),
    race('20261205', '07', 4, 1, 12, '1610', 'D', 1400, 10, cls='1win'),
    race('20261206', '06', 5, 2, 11, '1525', 'T', 1200, 11, name='ラピスラズリステークス', ryaku='ラピスラズリＳ', ryaku6='ラピスラ', grade='L', juryo='2', prize=2400, tokunum=1203),
    race('20261206', '06', 5, 2, 12, '1600', 'T', 1600, 9, cls='1win'),
    race('20261206', '07', 4, 2, 11, '1530', 'D', 1800, 12, name='チャンピオンズカップ', ryaku='チャンピオンズＣ', ryaku6='チャンピ', grade='A', juryo='4', nkai=27, prize=12000, tokunum=1204),
    race('20261206', '07', 4, 2, 12, '1605', 'D', 1200, 10, cls='2win'),
]
FLASH_DAY = '20261205'


def wakuban(n, umaban):
    if n <= 8:
        return umaban
    singles = 16 - n
    return umaban if umaban <= singles else singles + (umaban - singles + 1) // 2


def entries(r, pool=()):
    """出走馬を決める（馬番順）。pool の馬から先に使う（同じクラスの連闘）。"""
    age_range = (2024, 2024) if r.two else ((2020, 2023) if r.grade in 'AB' else (2019, 2023))
    horses = list(pool)
    while len(horses) < r.n:
        horses.append(new_horse(R.randint(*age_range), strength=R.uniform(0.8, 1.8) if r.grade == 'A' else None))
    R.shuffle(horses)
    jockeys = R.sample(JOCKEYS, r.n)
    r.runners = []
    for i, h in enumerate(horses):
        u = Horse()  # 出走（馬・馬番・騎手・斤量）
        u.horse, u.umaban, u.waku, u.jockey = h, i + 1, wakuban(r.n, i + 1), jockeys[i]
        age = int(r.date[:4]) - h.year
        base = 55 if r.two else 57
        if r.juryo == '1':
            futan = round(53 + (h.strength - 0.6) * 4)
        elif r.juryo == '2':
            futan = base + R.choice([0, 0, 1, 2])
        else:
            futan = base + (1 if r.grade == 'A' and age >= 4 else 0)
        u.futan = futan - (2 if h.sex == '2' else 0)
        u.age = age
        u.weight = R.randint(430, 530)
        u.zogen = R.choice([-6, -4, -2, 0, 0, 2, 4, 8])
        u.blinker = '1' if R.random() < 0.15 else '0'
        u.p = h.strength * u.jockey.skill
        r.runners.append(u)


# ───────── 確率とオッズ（Harville） ─────────
def probs(r, scratched=()):
    live = [u for u in r.runners if u.umaban not in scratched]
    tot = sum(u.p for u in live)
    return {u.umaban: u.p / tot for u in live}


def odds_tables(r, scratched=()):
    p = probs(r, scratched)
    ub = sorted(p)

    def tri(i, j, k):
        return p[i] * p[j] / (1 - p[i]) * p[k] / (1 - p[i] - p[j])

    t = {}
    t['tan'] = {(i,): 0.8 / p[i] for i in ub}
    tri_ = {(i, j, k): tri(i, j, k) for i, j, k in itertools.permutations(ub, 3)}
    ex = {(i, j): p[i] * p[j] / (1 - p[i]) for i, j in itertools.permutations(ub, 2)}
    top3 = {i: sum(v for k, v in tri_.items() if i in k) for i in ub}
    t['fuku'] = {(i,): 0.8 / top3[i] for i in ub}
    t['umaren'] = {(i, j): 0.775 / (ex[i, j] + ex[j, i]) for i, j in itertools.combinations(ub, 2)}
    pair3 = {(i, j): sum(v for k, v in tri_.items() if i in k and j in k) for i, j in itertools.combinations(ub, 2)}
    t['wide'] = {k: 0.775 / v for k, v in pair3.items()}
    t['umatan'] = {k: 0.75 / v for k, v in ex.items()}
    t['sanpuku'] = {c: 0.75 / sum(tri_[q] for q in itertools.permutations(c)) for c in itertools.combinations(ub, 3)}
    t['santan'] = {k: 0.725 / v for k, v in tri_.items()}
    waku = {u.umaban: u.waku for u in r.runners}
    wp = {}
    for (i, j), v in ex.items():
        k = tuple(sorted((waku[i], waku[j])))
        wp[k] = wp.get(k, 0) + v
    t['waku'] = {k: 0.775 / v for k, v in sorted(wp.items())}
    # 0.1 倍に丸め、人気順を付ける
    for name, d in t.items():
        for k in d:
            d[k] = max(1.0, round(d[k], 1))
        rank = {k: i + 1 for i, k in enumerate(sorted(d, key=lambda k: (d[k], k)))}
        t[name] = {k: (d[k], rank[k]) for k in d}
    return t


def odds_str(v, length):
    return min(int(round(v * 10)), 10 ** length - 1)


def fmt_kumi(k, width=2):
    return ''.join('%02d' % x for x in k)


def write_odds(r, t, kubun, made, happyo, scratched=()):
    n = r.n
    recs = []
    o1 = Rec('O1', kubun, made).put(12, 16, r.code).put(28, 8, happyo).put(36, 2, n).put(38, 2, n - len(scratched))
    o1.put(40, 1, '7').put(41, 1, '7').put(42, 1, '7').put(43, 1, '3')
    for i, u in enumerate(r.runners):
        pos = 44 + i * 8
        if u.umaban in scratched:
            o1.put(pos, 2, u.umaban).put(pos + 2, 4, '----').put(pos + 6, 2, '**')
            o1.put(268 + i * 12, 2, u.umaban).put(270 + i * 12, 4, '----').put(274 + i * 12, 4, '----').put(278 + i * 12, 2, '**')
            continue
        v, nk = t['tan'][(u.umaban,)]
        o1.put(pos, 2, u.umaban).put(pos + 2, 4, odds_str(v, 4)).put(pos + 6, 2, nk)
        v, nk = t['fuku'][(u.umaban,)]
        q = 268 + i * 12
        o1.put(q, 2, u.umaban).put(q + 2, 4, odds_str(max(1.0, v * 0.75), 4)).put(q + 6, 4, odds_str(v * 1.35, 4)).put(q + 10, 2, nk)
    for i, (k, (v, nk)) in enumerate(sorted(t['waku'].items())):
        q = 604 + i * 9
        o1.put(q, 2, '%d%d' % k).put(q + 2, 5, odds_str(v, 5)).put(q + 7, 2, nk)
    votes = r.prize * (5 if r.grade == 'A' else 15)
    o1.put(928, 11, votes).put(939, 11, votes * 2).put(950, 11, votes // 3)
    recs.append(o1)

    def multi(kind, key, size, klen, olen, nlen, total_pos, lo_hi=False, factor=1):
        rec = Rec(kind, kubun, made).put(12, 16, r.code).put(28, 8, happyo).put(36, 2, n).put(38, 2, n - len(scratched)).put(40, 1, '7')
        for i, (k, (v, nk)) in enumerate(sorted(t[key].items())):
            q = 41 + i * size
            rec.put(q, klen, fmt_kumi(k))
            if lo_hi:
                rec.put(q + klen, olen, odds_str(max(1.0, v * 0.75), olen)).put(q + klen + olen, olen, odds_str(v * 1.35, olen))
                rec.put(q + klen + 2 * olen, nlen, nk)
            else:
                rec.put(q + klen, olen, odds_str(v, olen)).put(q + klen + olen, nlen, nk)
        rec.put(total_pos, 11, votes * factor)
        return rec

    recs.append(multi('O2', 'umaren', 13, 4, 6, 3, 2030, factor=4))
    recs.append(multi('O3', 'wide', 17, 4, 5, 3, 2642, lo_hi=True, factor=2))
    recs.append(multi('O4', 'umatan', 13, 4, 6, 3, 4019, factor=2))
    recs.append(multi('O5', 'sanpuku', 15, 6, 6, 3, 12281, factor=6))
    if r.with_o6:
        recs.append(multi('O6', 'santan', 17, 6, 7, 4, 83273, factor=8))
    return recs


# ───────── 結果 ─────────
CHAKUSA = {0: None, 1: '12', 2: '1', 3: '112', 4: '2', 5: '212', 6: '3', 7: '3', 8: '4', 9: '4', 10: '5', 11: '5'}


def run_race(r):
    live = list(r.runners)
    order = []
    while live:  # Plackett-Luce
        x = R.uniform(0, sum(u.p for u in live))
        for u in live:
            x -= u.p
            if x <= 0 or u is live[-1]:
                order.append(u)
                live.remove(u)
                break
    r.order = order
    base = BASE_TIME[(r.surf, r.kyori)]
    t = int(round((base + R.uniform(-0.6, 0.6)) * 10))
    for rank, u in enumerate(order, 1):
        if rank > 1:
            gap = R.choice([0, 1, 1, 2, 2, 3, 4, 5]) + (R.randint(0, 6) if rank > r.n - 3 else 0)
            t += gap
            c = CHAKUSA.get(gap, 'Z')
            u.chakusa = c if c else R.choice(['H', 'A', 'K'])
        else:
            u.chakusa = ''
        u.rank, u.time = rank, t
    # 通過順: 脚質と着順を混ぜる
    corners = [3, 4] if r.kyori <= 1600 else [1, 2, 3, 4]
    r.corner_orders = {}
    for ci, c in enumerate(corners):
        w = (ci + 1) / (len(corners) + 1)
        key = {u.umaban: (u.horse.style * 2.5 + R.uniform(0, 3)) * (1 - w) + u.rank * w for u in order}
        seq = sorted(key, key=lambda b: key[b])
        r.corner_orders[c] = seq
        for pos, b in enumerate(seq, 1):
            setattr(next(u for u in order if u.umaban == b), 'c%d' % c, pos)
    # ラップ
    nlaps = r.kyori // 200
    laps = [123 if r.kyori > 1400 else 120] + [R.randint(115, 125) for _ in range(nlaps - 4)] + [R.randint(113, 120) for _ in range(3)]
    diff = order[0].time - sum(laps)
    mid = list(range(1, nlaps - 3)) or [0]
    for k in range(abs(diff)):
        laps[mid[k % len(mid)]] += 1 if diff > 0 else -1
    r.laps = laps
    l3 = sum(laps[-3:])
    for u in order:
        u.agari = max(320, l3 + (u.time - order[0].time) // 2 + R.randint(-4, 4) - (getattr(u, 'c4') - u.rank) * 2)


# ───────── レコード作成 ─────────
def ra(r, kubun, made, result):
    rec = Rec('RA', kubun, made).put(12, 16, r.code)
    rec.put(28, 1, '1' if r.date in ('20261128', '20261205') else '2').put(29, 4, r.tokunum)
    if r.name:
        rec.put(33, 60, r.name)
        rec.put(573, 20, r.ryaku).put(593, 12, r.ryaku6).put(605, 6, r.ryaku6[:3])
    rec.put(612, 3, r.nkai).put(615, 1, r.grade).put(616, 1, r.grade)
    rec.put(617, 2, r.shubetsu).put(619, 3, r.kigo).put(622, 1, r.juryo)
    jc = [r.joken, '000', '000', '000', r.joken] if r.two else ['000', r.joken, r.joken, r.joken, r.joken]
    for i, c in enumerate(jc):
        rec.put(623 + i * 3, 3, c)
    rec.put(638, 60, '２歳オープン' if r.two else JOKEN_NAME[r.joken])
    rec.put(698, 4, r.kyori).put(702, 4, 0).put(706, 2, r.track).put(708, 2, '00').put(710, 2, 'A ')
    shares = [100, 40, 25, 15, 10, 0, 0]
    for i, s in enumerate(shares):
        rec.put(714 + i * 8, 8, r.prize * s // 100)
    rec.zeros(770, 8, 5).zeros(810, 8, 5).zeros(850, 8, 3)
    rec.put(874, 4, r.hasso).put(878, 4, '0000').put(882, 2, r.n).put(884, 2, r.n)
    rec.put(886, 2, r.n if result else 0)
    rec.put(888, 3, r.tenko if result or kubun == '2' and hasattr(r, 'tenko') else '000')
    rec.zeros(891, 3, 25).put(966, 4, 0).zeros(970, 3, 4)
    if result:
        for i, lap in enumerate(r.laps):
            rec.put(891 + i * 3, 3, lap)
        rec.put(970, 3, sum(r.laps[:3])).put(973, 3, sum(r.laps[:4])).put(976, 3, sum(r.laps[-3:])).put(979, 3, sum(r.laps[-4:]))
        for i, (c, seq) in enumerate(sorted(r.corner_orders.items())):
            text = ''
            for k, b in enumerate(seq):
                text += ('' if k == 0 else ('-' if R.random() < 0.15 else ',')) + str(b)
            rec.put(982 + i * 72, 1, c).put(983 + i * 72, 1, 1).put(984 + i * 72, 70, text)
    rec.put(1270, 1, '0')
    return rec


def se(r, u, kubun, made, result):
    h = u.horse
    rec = Rec('SE', kubun, made).put(12, 16, r.code)
    rec.put(28, 1, u.waku).put(29, 2, u.umaban).put(31, 10, h.code).put(41, 36, h.name)
    rec.put(77, 2, '00').put(79, 1, h.sex).put(80, 1, '1').put(81, 2, h.keiro).put(83, 2, u.age).put(85, 1, h.trainer.tozai)
    rec.put(86, 5, h.trainer.code).put(91, 8, h.trainer.ryaku).put(99, 6, h.owner[0]).put(105, 64, h.owner[2]).put(169, 60, h.owner[5])
    rec.put(289, 3, u.futan * 10).put(292, 3, 0).put(295, 1, u.blinker)
    j, before = u.jockey, getattr(u, 'jockey_before', None)
    rec.put(297, 5, j.code).put(302, 5, before.code if before else '00000').put(307, 8, j.ryaku)
    rec.put(315, 8, before.ryaku if before else '').put(323, 1, j.minarai).put(324, 1, before.minarai if before else '0')
    if result or getattr(u, 'weighed', False):
        rec.put(325, 3, u.weight).put(328, 1, '+' if u.zogen > 0 else ('-' if u.zogen < 0 else ' ')).put(329, 3, abs(u.zogen))
    rec.put(332, 1, getattr(u, 'ijo', '0'))
    rec.put(333, 2, 0).put(335, 2, 0).put(337, 1, '0').put(338, 1, '0').put(339, 4, 0)
    rec.zeros(352, 2, 4).put(360, 4, 0).put(364, 2, 0).put(366, 8, 0).put(374, 8, 0).put(388, 3, 0).put(391, 3, 0).put(532, 4, '0000')
    if result:
        win, second = r.order[0], r.order[1]
        rec.put(333, 2, u.rank).put(335, 2, u.rank).put(339, 4, '%d%03d' % (u.time // 600, u.time % 600)).put(343, 3, u.chakusa)
        for c in (1, 2, 3, 4):
            rec.put(350 + c * 2, 2, getattr(u, 'c%d' % c, 0))
        v, nk = r.final['tan'][(u.umaban,)]
        rec.put(360, 4, odds_str(v, 4)).put(364, 2, nk)
        shares = [100, 40, 25, 15, 10]
        rec.put(366, 8, r.prize * shares[u.rank - 1] // 100 if u.rank <= 5 else 0)
        rec.put(391, 3, u.agari)
        aite = second if u is win else win
        rec.put(394, 10, aite.horse.code).put(404, 36, aite.horse.name)
        d = u.time - (second.time if u is win else win.time)
        rec.put(532, 4, ('-' if d < 0 else '+') + '%03d' % abs(d))
        rec.put(553, 1, u.horse.style)
    return rec


def hr(r, made):
    rec = Rec('HR', '2', made).put(12, 16, r.code).put(28, 2, r.n).put(30, 2, r.n)
    rec.put(32, 9, '0' * 9).put(41, 9, '0' * 9).put(50, 9, '0' * 9).put(59, 28, '0' * 28).put(87, 8, '0' * 8).put(95, 8, '0' * 8)
    t = r.final
    a, b, c = (u.umaban for u in r.order[:3])
    wa, wb = r.order[0].waku, r.order[1].waku

    def pay(v):
        return int(round(v * 10)) * 10

    def rng(v):  # 複勝・ワイドは下限〜上限の間で決まる
        lo, hi = max(1.0, v * 0.75), v * 1.35
        return pay(lo + (hi - lo) * 0.3)

    v, nk = t['tan'][(a,)]
    rec.put(103, 2, a).put(105, 9, pay(v)).put(114, 2, nk)
    for i, x in enumerate((a, b, c)):
        v, nk = t['fuku'][(x,)]
        rec.put(142 + i * 13, 2, x).put(144 + i * 13, 9, rng(v)).put(153 + i * 13, 2, nk)
    wk = tuple(sorted((wa, wb)))
    v, nk = t['waku'][wk]
    rec.put(207, 2, '%d%d' % wk).put(209, 9, pay(v)).put(218, 2, nk)
    k = tuple(sorted((a, b)))
    v, nk = t['umaren'][k]
    rec.put(246, 4, fmt_kumi(k)).put(250, 9, pay(v)).put(259, 3, nk)
    for i, k in enumerate(itertools.combinations(sorted((a, b, c)), 2)):
        v, nk = t['wide'][k]
        rec.put(294 + i * 16, 4, fmt_kumi(k)).put(298 + i * 16, 9, rng(v)).put(307 + i * 16, 3, nk)
    v, nk = t['umatan'][(a, b)]
    rec.put(454, 4, fmt_kumi((a, b))).put(458, 9, pay(v)).put(467, 3, nk)
    k = tuple(sorted((a, b, c)))
    v, nk = t['sanpuku'][k]
    rec.put(550, 6, fmt_kumi(k)).put(556, 9, pay(v)).put(565, 3, nk)
    v, nk = t['santan'][(a, b, c)]
    rec.put(604, 6, fmt_kumi((a, b, c))).put(610, 9, pay(v)).put(619, 4, nk)
    return rec


def tk(r, made, extra):
    rec = Rec('TK', '1', made).put(12, 16, r.code)
    rec.put(28, 1, '1' if r.date == '20261205' else '2').put(29, 4, r.tokunum).put(33, 60, r.name)
    rec.put(573, 20, r.ryaku).put(593, 12, r.ryaku6).put(605, 6, r.ryaku6[:3]).put(612, 3, r.nkai)
    rec.put(615, 1, r.grade).put(616, 2, r.shubetsu).put(618, 3, r.kigo).put(621, 1, r.juryo)
    for i, c in enumerate(['000', r.joken, r.joken, r.joken, r.joken]):
        rec.put(622 + i * 3, 3, c)
    rec.put(637, 4, r.kyori).put(641, 2, r.track).put(643, 2, 'A ').put(645, 8, '20261130' if r.juryo == '1' else '00000000')
    horses = [(u.horse, u.futan) for u in r.runners] + [(h, 57 - (2 if h.sex == '2' else 0)) for h in extra]
    horses.sort(key=lambda x: x[0].name)
    rec.put(653, 3, len(horses))
    for i, (h, futan) in enumerate(horses):
        q = 656 + i * 70
        rec.put(q, 3, i + 1).put(q + 3, 10, h.code).put(q + 13, 36, h.name).put(q + 49, 2, '00').put(q + 51, 1, h.sex)
        rec.put(q + 52, 1, h.trainer.tozai).put(q + 53, 5, h.trainer.code).put(q + 58, 8, h.trainer.ryaku)
        rec.put(q + 66, 3, 0 if r.juryo == '1' else futan * 10).put(q + 69, 1, '0')
    return rec


def counts(rng_, starts, skill):
    """着回数 1〜5着・着外"""
    c = [0] * 6
    for _ in range(starts):
        x = rng_.random() / skill
        c[min(5, int(x * 8))] += 1
    return c


def um(h, made):
    rec = Rec('UM', '1', made).put(12, 10, h.code).put(22, 1, '0').put(23, 8, '%d0715' % (h.year + 2)).put(31, 8, '00000000')
    rec.put(39, 8, h.birth).put(47, 36, h.name).put(83, 36, half(h.name)).put(119, 60, h.eng).put(179, 1, '1')
    rec.put(199, 2, '00').put(201, 1, h.sex).put(202, 1, '1').put(203, 2, h.keiro)
    for i, b in enumerate(ketto14(h)):
        rec.put(205 + i * 46, 10, b.code10).put(215 + i * 46, 36, b.name)
    t = h.trainer
    rec.put(849, 1, t.tozai).put(850, 5, t.code).put(855, 8, t.ryaku)
    br = h.breeder
    rec.put(883, 8, br[0]).put(891, 72, br[2]).put(963, 20, br[5])
    rec.put(983, 6, h.owner[0]).put(989, 64, h.owner[2])
    rng_ = random.Random(h.code)
    prior = rng_.randint(0, 2) if h.year >= 2024 else rng_.randint(3, 18)
    c = counts(rng_, prior, h.strength)
    for race_, rank in h.runs:
        c[min(rank, 6) - 1] += 1
    starts = sum(c)
    hon = c[0] * 1200 * (3 if h.strength > 1.2 else 1) + c[1] * 480 + c[2] * 300  # 万円
    rec.put(1053, 9, hon * 100).put(1062, 9, 0).put(1071, 9, c[0] * 1500).put(1080, 9, 0)
    rec.put(1089, 9, hon * 100).put(1098, 9, 0)
    for block in (1107, 1125):
        for i in range(6):
            rec.put(block + i * 3, 3, c[i])
    # 馬場別・状態別・距離別: 全部を主な舞台（出走したレースの芝・ダート）の一つの欄に寄せる
    rec.zeros(1143, 3, 42).zeros(1269, 3, 72).zeros(1485, 3, 36)
    dirt = bool(h.runs) and h.runs[0][0].surf == 'D'
    for base, idx in ((1143, (4 if dirt else 1) + h.style % 2), (1269, 4 if dirt else 0), (1485, 3 if dirt else 0)):
        for i in range(6):
            rec.put(base + idx * 18 + i * 3, 3, c[i])
    rec.zeros(1593, 3, 4)
    rec.put(1593 + (h.style - 1) * 3, 3, starts)
    rec.put(1605, 3, starts)
    return rec


def hon_zen(rec, pos, person, rng_):
    for k, year in enumerate(('2026', '2025', '0000')):
        q = pos + k * 1052
        starts = {0: 380, 1: 420, 2: 5200}[k] if person.skill > 1 else {0: 250, 1: 280, 2: 2100}[k]
        c = counts(rng_, int(starts * rng_.uniform(0.8, 1.1)), person.skill)
        rec.put(q, 4, year).put(q + 4, 10, c[0] * 6500).put(q + 14, 10, 0).put(q + 24, 10, c[0] * 300).put(q + 34, 10, 0)
        for i in range(6):
            rec.put(q + 44 + i * 6, 6, c[i])
        rec.zeros(q + 80, 6, 6).zeros(q + 116, 6, 6 * 20).zeros(q + 836, 6, 6 * 6)


def ks(j, made):
    rec = Rec('KS', '1', made).put(12, 5, j.code).put(17, 1, '0').put(18, 8, '%d0301' % (int(j.birth[:4]) + 19))
    rec.put(26, 8, '00000000').put(34, 8, j.birth).put(42, 34, j.name).put(110, 30, half(j.kana)).put(140, 8, j.ryaku)
    rec.put(148, 80, j.eng).put(228, 1, '2' if j.female else '1').put(229, 1, '1').put(230, 1, j.minarai).put(231, 1, j.tozai)
    if j.stable:
        rec.put(252, 5, j.stable.code).put(257, 8, j.stable.ryaku)
    else:
        rec.put(252, 5, '00000')
    hon_zen(rec, 1016, j, random.Random(j.code))
    return rec


def ch(t, made):
    rec = Rec('CH', '1', made).put(12, 5, t.code).put(17, 1, '0').put(18, 8, '%d0301' % (int(t.birth[:4]) + 33))
    rec.put(26, 8, '00000000').put(34, 8, t.birth).put(42, 34, t.name).put(76, 30, half(t.kana)).put(106, 8, t.ryaku)
    rec.put(114, 80, t.eng).put(194, 1, '1').put(195, 1, t.tozai)
    t.skill = 1.0
    hon_zen(rec, 705, t, random.Random(t.code))
    return rec


def sei_ruikei(rec, pos, seed, scale):
    rng_ = random.Random(seed)
    for k, year in enumerate(('2026', '0000')):
        q = pos + k * 60
        c = counts(rng_, int(scale * (1 if k == 0 else 9) * rng_.uniform(0.7, 1.2)), 1.0)
        rec.put(q, 4, year).put(q + 4, 10, c[0] * 9800).put(q + 14, 10, c[0] * 400)
        for i in range(6):
            rec.put(q + 24 + i * 6, 6, c[i])


def bn(o, made):
    rec = Rec('BN', '1', made).put(12, 6, o[0]).put(18, 64, o[1]).put(82, 64, o[2]).put(146, 50, half(o[3]))
    rec.put(196, 100, o[4]).put(296, 60, o[5])
    sei_ruikei(rec, 356, o[0], 120)
    return rec


def br(b, made):
    rec = Rec('BR', '1', made).put(12, 8, b[0]).put(20, 72, b[1]).put(92, 72, b[2]).put(164, 72, half(b[3]))
    rec.put(236, 168, b[4]).put(404, 20, b[5])
    sei_ruikei(rec, 424, b[0], 200)
    return rec


def hn(b, made):
    f, m = b.sire, b.dam
    rec = Rec('HN', '1', made).put(12, 8, b.code8).put(20, 8, '00000000').put(28, 10, '0000000000').put(38, 1, '0')
    rec.put(39, 36, b.name).put(75, 40, half(b.name)).put(115, 80, b.eng).put(195, 4, b.year).put(199, 1, b.sex)
    rec.put(200, 1, '1').put(201, 2, b.keiro).put(203, 1, '0').put(204, 4, '0000').put(208, 20, b.sanchi)
    rec.put(228, 8, f.code8 if f else '00000000').put(236, 8, m.code8 if m else '00000000')
    return rec


KEITO_TEXT = {
    '01': 'サンデーサイレンス系。瞬発力に優れ、芝の中長距離で上がりの速い決着に強い。',
    '02': 'ミスタープロスペクター系。スピードと前向きな気性が持ち味で、短距離からマイル、ダートにも強い。',
    '03': 'ノーザンダンサー系。欧州型の底力と持続力があり、時計のかかる馬場やタフな流れで浮上する。',
    '04': 'ロベルト系。パワーと持久力に富み、中山や阪神の急坂、冬場の荒れた芝を得意とする。',
}


def bt(b, made):
    kid, kname = b.keito
    text = kname + '。' + KEITO_TEXT[kid[:2]] + '父' + (b.sire.name if b.sire else '―') + '、' + str(b.year) + '年生まれ。'
    return Rec('BT', '1', made).put(12, 8, b.code8).put(20, 30, kid).put(50, 36, kname).put(86, 6800, text)


def hs(h, made):
    sale = R.choice([('000101', '日本競走馬協会', 'セレクトセール', 1, '0710', '0711'),
                     ('000201', '日高軽種馬農業協同組合', 'サマーセール', 1, '0820', '0825'),
                     ('000301', '日本競走馬協会', 'セレクションセール', 1, '0715', '0715')])
    y = h.year + sale[3]
    return (Rec('HS', '1', made).put(12, 10, h.code).put(22, 10, h.sire.code10).put(32, 10, h.dam.code10).put(42, 4, h.year)
            .put(46, 6, sale[0]).put(52, 40, sale[1]).put(92, 80, '%d%s' % (y, sale[2])).put(172, 8, '%d%s' % (y, sale[4]))
            .put(180, 8, '%d%s' % (y, sale[5])).put(188, 1, sale[3]).put(189, 10, R.choice([8, 12, 18, 25, 40, 66]) * 1000000))


def hy(h, made):
    words = h.eng.split(' ')
    return Rec('HY', '1', made).put(12, 10, h.code).put(22, 36, h.name).put(58, 64, '%s（英）＋%s（英）。' % (words[0], words[1]))


COURSES = [('05', 1600, '11', '東京芝１６００ｍ。向正面からのスタートで、最初のコーナーまでが長い。'),
           ('05', 2400, '11', '東京芝２４００ｍ。スタンド前発走で、最後の直線は５２５ｍと長い。'),
           ('05', 1400, '23', '東京ダート１４００ｍ。２コーナー奥の芝からスタート。'),
           ('08', 1200, '17', '京都芝１２００ｍ。向正面から３コーナーの坂を下って直線へ。'),
           ('08', 2000, '17', '京都芝２０００ｍ内回り。スタンド前発走で、１コーナーまで約３００ｍ。'),
           ('06', 3600, '17', '中山芝３６００ｍ内回り。内回りを約２周する、ＪＲＡの平地で最長のコース。'),
           ('07', 1800, '23', '中京ダート１８００ｍ。スタンド前の上り坂から発走し、直線にも坂がある。')]


def cs(c, made):
    jo, kyori, track, text = c
    return Rec('CS', '1', made).put(12, 2, jo).put(14, 4, kyori).put(18, 2, track).put(20, 8, '20230401').put(28, 6800, text)


def dm(r, kubun, made, hm):
    rec = Rec('DM', kubun, made).put(12, 16, r.code).put(28, 4, hm)
    base = BASE_TIME[(r.surf, r.kyori)]
    for i, u in enumerate(r.runners):
        secs = base + 0.8 / u.p + R.uniform(-0.3, 0.3)
        hund = int(round(secs * 100))
        q = 32 + i * 15
        rec.put(q, 2, u.umaban).put(q + 2, 5, '%d%02d%02d' % (hund // 6000, hund // 100 % 60, hund % 100))
        rec.put(q + 7, 4, R.randint(20, 90)).put(q + 11, 4, R.randint(20, 90))
    return rec


def tm(r, kubun, made, hm):
    rec = Rec('TM', kubun, made).put(12, 16, r.code).put(28, 4, hm)
    for i, u in enumerate(r.runners):
        rec.put(32 + i * 6, 2, u.umaban).put(34 + i * 6, 4, int(min(99.9, 30 + u.p * 30) * 10))
    return rec


def hc(h, date, made):
    laps = sorted((R.randint(118, 140) for _ in range(4)), reverse=True)  # 加速ラップ
    l4, l3, l2, l1 = laps
    return (Rec('HC', '1', made).put(12, 1, '0' if h.trainer.tozai == '1' else '1').put(13, 8, date).put(21, 4, R.choice(['0615', '0702', '0748', '0820']))
            .put(25, 10, h.code).put(35, 4, l4 + l3 + l2 + l1).put(39, 3, l4).put(42, 4, l3 + l2 + l1).put(46, 3, l3)
            .put(49, 4, l2 + l1).put(53, 3, l2).put(56, 3, l1))


def wc(h, date, made):
    laps = [R.randint(130, 150)] + sorted((R.randint(115, 135) for _ in range(5)), reverse=True)  # 6F
    rec = Rec('WC', '1', made).put(12, 1, '0' if h.trainer.tozai == '1' else '1').put(13, 8, date).put(21, 4, '0730')
    rec.put(25, 10, h.code).put(35, 1, R.choice('0123')).put(36, 1, '0').put(37, 1, ' ')
    for f in range(10, 1, -1):
        q = 38 + (10 - f) * 7
        if f > 6:
            rec.put(q, 4, 0).put(q + 4, 3, 0)
        else:
            rec.put(q, 4, sum(laps[6 - f:])).put(q + 4, 3, laps[6 - f])
    return rec.put(101, 3, laps[-1])


def wh(r, made, happyo, scratched):
    rec = Rec('WH', '1', made).put(12, 16, r.code).put(28, 8, happyo)
    for i, u in enumerate(r.runners):
        q = 36 + i * 45
        rec.put(q, 2, u.umaban).put(q + 2, 36, u.horse.name)
        if u.umaban not in scratched:
            rec.put(q + 38, 3, u.weight).put(q + 41, 1, '+' if u.zogen > 0 else ('-' if u.zogen < 0 else ' ')).put(q + 42, 3, abs(u.zogen))
    return rec


# ───────── 組み立て ─────────
def write(spec, name, recs):
    d = os.path.join(OUT, spec)
    os.makedirs(d, exist_ok=True)
    with open(os.path.join(d, name + '.jvd'), 'wb') as f:
        for rec in recs:
            assert len(rec.b) == LEN[rec.kind] and rec.b[-2:] == b'\r\n'
            f.write(bytes(rec.b))


def main():
    setup_only = '--setup-only' in sys.argv[1:]
    if os.path.isdir(OUT):
        shutil.rmtree(OUT)
    for r in RUN:
        entries(r)
        r.with_o6 = r.name == 'ジャパンカップ'
        r.tenko = '111' if r.date == '20261128' else '121'
        run_race(r)
        r.final = odds_tables(r)
        for u in r.runners:
            u.horse.runs.append((r, u.rank))
    # 翌週: 同じクラスの馬を何頭か使い回す（連闘）
    for r in AHEAD:
        pool = []
        if not r.name:
            same = [u.horse for x in RUN if not x.name and x.joken == r.joken for u in x.runners]
            pool = [h for h in R.sample(same, 3) if all(h not in [u.horse for u in a.runners] for a in AHEAD if hasattr(a, 'runners'))]
        entries(r, pool)
        r.with_o6 = r.code == '2026120506050111'
    extra = {r.code: [new_horse(R.randint(2020, 2023)) for _ in range(3)] for r in AHEAD if r.name}

    # RACE: 開催済み（月曜の成績）
    write('RACE', 'RA7W20261130180000', [ra(r, '7', '20261130', True) for r in RUN])
    write('RACE', 'SE7W20261130180000', [se(r, u, '7', '20261130', True) for r in RUN for u in r.runners])
    write('RACE', 'HR2W20261130180000', [hr(r, '20261130') for r in RUN])
    for kind in ('O1', 'O2', 'O3', 'O4', 'O5', 'O6'):
        recs = []
        for r in RUN:
            happyo = r.date[4:] + r.hasso
            recs += [x for x in write_odds(r, r.final, '5', '20261130', happyo) if x.kind == kind]
        write('RACE', kind + '5W20261130180000', recs)
    # RACE: 翌週の出馬表（差分取得で拾う新しいファイル）
    if not setup_only:
        write('RACE', 'RA2W20261203120000', [ra(r, '2', '20261203', False) for r in AHEAD])
        write('RACE', 'SE2W20261203120000', [se(r, u, '2', '20261203', False) for r in AHEAD for u in r.runners])
    # TOKU: 翌週の重賞・特別の特別登録（11/29 日曜発表）
    write('TOKU', 'TK1W20261129170000', [tk(r, '20261129', extra[r.code]) for r in AHEAD if r.name])

    # DIFN: マスタ
    write('DIFN', 'UM1W20261130210000', [um(h, '20261130') for h in HORSES])
    write('DIFN', 'KS1W20261130210000', [ks(j, '20261130') for j in JOCKEYS])
    write('DIFN', 'CH1W20261130210000', [ch(t, '20261130') for t in TRAINERS])
    write('DIFN', 'BN1W20261130210000', [bn(o, '20261130') for o in OWNERS])
    write('DIFN', 'BR1W20261130210000', [br(b, '20261130') for b in BREEDERS])
    # BLOD: 種牡馬・祖先の種牡馬・出走馬の母
    breeds = []
    for b in GREAT + GRAND + SIRES + [x for x in BMS] + [h.dam for h in HORSES]:
        if b not in breeds:
            breeds.append(b)
    write('BLOD', 'HN1W20261130220000', [hn(b, '20261130') for b in breeds])
    write('BLOD', 'BT1W20261130220000', [bt(b, '20261130') for b in SIRES])
    # SLOP / WOOD: 出走馬の調教（11/18〜11/26）
    runners = [u.horse for r in RUN + AHEAD for u in r.runners]
    seen = []
    for h in runners:
        if h not in seen:
            seen.append(h)
    hcs, wcs = [], []
    for i, h in enumerate(seen):
        for d in ('20261118', '20261125'):
            (hcs if (i + int(d[-2:])) % 3 else wcs).append((h, d))
    write('SLOP', 'HC1W20261126180000', [hc(h, d, d) for h, d in hcs])
    write('WOOD', 'WC1W20261126180000', [wc(h, d, d) for h, d in wcs])
    # HOSN / HOYU / COMM
    write('HOSN', 'HS1W20261120120000', [hs(h, '20261120') for h in seen[::7]])
    write('HOYU', 'HY1W20261120120000', [hy(h, '20261120') for h in seen[::4]])
    write('COMM', 'CS1W20261101120000', [cs(c, '20261101') for c in COURSES])
    # MING: 開催済みのデータマイニング予想
    for date, stamp in (('20261128', '20261128083000'), ('20261129', '20261129083000')):
        day = [r for r in RUN if r.date == date]
        write('MING', 'DM1W' + stamp, [dm(r, '1', date, '0830') for r in day])
        write('MING', 'TM1W' + stamp, [tm(r, '1', date, '0830') for r in day])

    # 速報系: 12/05 の当日
    flash = [r for r in AHEAD if r.date == FLASH_DAY]
    made = FLASH_DAY
    scratch_race, scratch_uma = flash[3], 3        # 中京12R 3番 出走取消
    change_race, change_uma = flash[1], 5          # 中山12R 5番 騎手変更
    time_race = flash[2]                           # 中京11R 発走時刻変更
    cu = change_race.runners[change_uma - 1]
    cu.jockey_before = cu.jockey
    cu.jockey = next(j for j in JOCKEYS if j not in [u.jockey for u in change_race.runners])
    scratch_race.runners[scratch_uma - 1].ijo = '1'
    time_race.hasso_before, time_race.hasso = time_race.hasso, '1545'
    for r in flash:
        r.tenko = '211' if r.jo == '06' else '111'
        for u in r.runners:
            u.weighed = not (r is scratch_race and u.umaban == scratch_uma)
    rt_ra = []
    for r in flash:
        rec = ra(r, '2', made, False)
        if hasattr(r, 'hasso_before'):
            rec.put(878, 4, r.hasso_before)
        rt_ra.append(rec)
    write('0B15', 'RA2W20261205100000', rt_ra)
    write('0B15', 'SE2W20261205100000', [se(r, u, '2', made, False) for r in flash for u in r.runners])
    write('0B11', 'WH1W20261205100000', [wh(r, made, '1205' + ('0940' if r.num == 11 else '1010'), (scratch_uma,) if r is scratch_race else ()) for r in flash])
    ev = []
    for jo in ('06', '07'):
        r = next(x for x in flash if x.jo == jo)
        ev.append(Rec('WE', '1', made).put(12, 14, r.code[:14]).put(26, 8, '12050830').put(34, 1, '1').put(35, 3, r.tenko).put(38, 3, '000'))
    su = scratch_race.runners[scratch_uma - 1]
    ev.append(Rec('AV', '1', made).put(12, 16, scratch_race.code).put(28, 8, '12050915').put(36, 2, scratch_uma).put(38, 36, su.horse.name).put(74, 3, '001'))
    ev.append(Rec('JC', '1', made).put(12, 16, change_race.code).put(28, 8, '12050920').put(36, 2, change_uma).put(38, 36, cu.horse.name)
              .put(74, 3, cu.futan * 10).put(77, 5, cu.jockey.code).put(82, 34, cu.jockey.name).put(116, 1, cu.jockey.minarai)
              .put(117, 3, cu.futan * 10).put(120, 5, cu.jockey_before.code).put(125, 34, cu.jockey_before.name).put(159, 1, cu.jockey_before.minarai))
    ev.append(Rec('TC', '1', made).put(12, 16, time_race.code).put(28, 8, '12051000').put(36, 4, time_race.hasso).put(40, 4, time_race.hasso_before))
    write('0B14', 'WE1W20261205100000', ev)
    odds = []
    for r in flash:
        sc = (scratch_uma,) if r is scratch_race else ()
        odds += write_odds(r, odds_tables(r, sc), '1', made, '12051030', sc)
    write('0B30', 'O11W20261205103000', odds)
    write('0B13', 'DM2W20261205090000', [dm(r, '2', made, '0900') for r in flash])
    write('0B17', 'TM2W20261205090000', [tm(r, '2', made, '0900') for r in flash])

    total = sum(os.path.getsize(os.path.join(d, f)) for d, _, fs in os.walk(OUT) for f in fs)
    print('%d horses, %d files, %d bytes in %s' % (len(HORSES), sum(len(fs) for _, _, fs in os.walk(OUT)), total, OUT))


if __name__ == '__main__':
    main()
