-- Schema of database/comanda.db. Make the file with: sqlite3 comanda.db < comanda.sql
-- produto, produto_ean and unidade_medida are only read here; the store's product system fills them.

CREATE TABLE comanda (
    id_comanda INTEGER PRIMARY KEY AUTOINCREMENT,
    descricao_comanda TEXT,
    numero_comanda TEXT,
    ativo INTEGER,
    aberta INTEGER
);

CREATE TABLE operador_comanda (
    id_operador INTEGER PRIMARY KEY AUTOINCREMENT,
    nome_operador TEXT,
    senha TEXT,
    ativo INTEGER
);

CREATE TABLE terminal (
    id_terminal INTEGER PRIMARY KEY AUTOINCREMENT,
    endereco_ip TEXT,
    ativo INTEGER,
    autentica_senha INTEGER,
    descricao TEXT
);

CREATE TABLE operacao_comanda (
    id_operacao_comanda INTEGER PRIMARY KEY AUTOINCREMENT,
    id_comanda INTEGER,
    situacao INTEGER,
    quantidade_item INTEGER,
    id_operador_abertura INTEGER,
    data_hora_abertura TEXT,
    id_terminal INTEGER,
    data_hora_ultima_alteracao TEXT,
    id_operador_ultima_alteracao INTEGER,
    valor_total_operacao NUMERIC,
    data_hora_fechamento TEXT
);

CREATE TABLE item_operacao_comanda (
    id_item_comanda INTEGER PRIMARY KEY AUTOINCREMENT,
    id_operacao_comanda INTEGER,
    id_produto INTEGER,
    id_operador INTEGER,
    sequencia INTEGER,
    quantidade NUMERIC,
    preco_venda NUMERIC,
    valor_total NUMERIC,
    cancelado INTEGER,
    id_terminal INTEGER,
    produto TEXT
);

CREATE TABLE unidade_medida (
    id_unidade_medida INTEGER PRIMARY KEY AUTOINCREMENT,
    sigla TEXT
);

CREATE TABLE produto (
    id_produto INTEGER PRIMARY KEY AUTOINCREMENT,
    descricao_produto TEXT,
    preco_venda NUMERIC,
    produto_balanca INTEGER,
    id_unidade_medida INTEGER
);

CREATE TABLE produto_ean (
    id_produto INTEGER,
    ean TEXT
);
