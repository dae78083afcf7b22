'use strict';
// Página do JalroRio: fala com a API local (mesma origem; o cookie de acesso vai junto).

const $ = id => document.getElementById(id);
let config = {};
const arquivos = new Map();   // id -> { arquivo, lado }

/** Chama a API; devolve { status, json }. */
async function api(metodo, rota, corpo, bruto) {
  const opcoes = { method: metodo };
  if (bruto) opcoes.body = corpo;
  else if (corpo !== undefined) { opcoes.body = JSON.stringify(corpo); opcoes.headers = { 'Content-Type': 'application/json' }; }
  const r = await fetch(rota, opcoes);
  let json = {};
  try { json = await r.json(); } catch { /* resposta sem corpo */ }
  return { status: r.status, json };
}

/** Cria um elemento com propriedades e filhos (texto sempre como texto). */
function el(tag, props = {}, ...filhos) {
  const e = Object.assign(document.createElement(tag), props);
  for (const f of filhos) e.append(f);
  return e;
}

const mb = b => (b / 1048576).toFixed(b < 1048576 ? 2 : 1) + ' MB';

// ---------------------------------------------------------------- estado e licença
function aplicarTema(tema) {
  document.documentElement.style.colorScheme = tema === 'claro' ? 'light' : tema === 'escuro' ? 'dark' : 'light dark';
}

function mostrarLicenca(l) {
  $('lic-situacao').textContent = l.situacao;
  $('lic-mensagem').textContent = l.mensagem;
  $('lic-dados').textContent = l.cliente
    ? `Cliente: ${l.cliente} · Plano: ${l.plano} · Validade: ${l.validade || 'sem vencimento'} · Estações: ${l.estacoes}` : '';
}

function mostrarAtualizacao(a) {
  if (a.sucesso === false) { $('atu-estado').textContent = a.mensagem; return; }
  $('atu-estado').textContent = `versão atual ${a.atual}` + (a.disponivel ? `, publicada ${a.disponivel}` : '') +
    (a.haNova ? ' — há uma versão nova' : '') + (a.estado ? ` · ${a.estado} ${a.progresso}%` : '');
}

async function carregar() {
  const { json: e } = await api('GET', '/api/estado');
  $('versao').textContent = e.versao;
  $('plataforma').textContent = e.nomePlataforma;
  $('motor').textContent = e.motor.disponivel ? 'disponível' : 'indisponível — ' + e.motor.mensagem;
  mostrarLicenca(e.licenca);
  mostrarAtualizacao(e.atualizacao);
  preencherConfig(e.config);
  montarOpcoes();
}

async function licenca(rota, corpo) {
  const { json } = await api('POST', rota, corpo);
  if (json.licenca) mostrarLicenca(json.licenca);
  $('lic-resultado').textContent = json.mensagem || (json.ok ? 'Licença válida.' : json.licenca?.mensagem || '');
}
$('lic-ativar').onclick = () => licenca('/api/licenca/ativar', { chave: $('lic-chave').value });
$('lic-revalidar').onclick = () => licenca('/api/licenca/revalidar');
$('lic-desativar').onclick = () => licenca('/api/licenca/desativar');

// ---------------------------------------------------------------- arquivos
$('arq-entrada').onchange = async ev => {
  for (const f of ev.target.files) {
    $('arq-mensagem').textContent = `Enviando ${f.name}…`;
    const { status, json } = await api('POST', '/api/arquivos?nome=' + encodeURIComponent(f.name), f, true);
    if (json.ok) arquivos.set(json.arquivo.id, { arquivo: json.arquivo, lado: 'A' });
    $('arq-mensagem').textContent = json.ok ? '' : (json.mensagem || `Falha ao enviar ${f.name} (${status}).`);
    if (!json.ok) break;
  }
  ev.target.value = '';
  listarArquivos();
};

// A senha com que o PDF foi desbloqueado, para as prévias dele.
const senhaDe = id => arquivos.get(id)?.senha ? '&senha=' + encodeURIComponent(arquivos.get(id).senha) : '';

function listarArquivos() {
  const corpo = $('arq-lista');
  corpo.replaceChildren();
  for (const [id, item] of arquivos) {
    const a = item.arquivo;
    const lado = el('select', { onchange: e => { item.lado = e.target.value; } },
      el('option', { value: 'A', textContent: 'Lado A' }), el('option', { value: 'B', textContent: 'Lado B' }));
    lado.value = item.lado;
    const acoes = el('td', {}, el('button', { textContent: 'Remover', onclick: () => remover(id) }));
    if (a.tipo === 'pdf' && !a.protegido && !a.erro) acoes.append(' ', el('button', { textContent: 'Páginas', onclick: () => paginas(a) }));
    if (a.protegido) {
      const senha = el('input', { type: 'password', placeholder: 'senha do PDF', size: 12 });
      acoes.append(' ', senha, el('button', { textContent: 'Desbloquear', onclick: () => desbloquear(a, senha.value) }));
    }
    const info = el('td', {}, a.nome);
    if (a.assinado) info.append(el('div', { className: 'aviso', textContent: 'PDF assinado digitalmente' }));
    if (a.erro) info.append(el('div', { className: 'erro', textContent: a.erro }));
    const miniatura = a.protegido || a.erro || !['pdf', 'imagem'].includes(a.tipo) ? ''
      : el('img', { className: 'miniatura', src: `/api/previa/${id}?largura=160${senhaDe(id)}`, alt: '' });
    corpo.append(el('tr', {}, el('td', {}, miniatura), info, el('td', { textContent: a.tipo }),
      el('td', { textContent: a.protegido ? 'protegido' : (a.paginas || '') }), el('td', { textContent: mb(a.tamanho) }),
      el('td', {}, lado), acoes));
  }
}

async function remover(id) {
  await api('DELETE', '/api/arquivos/' + id);
  arquivos.delete(id);
  listarArquivos();
}

async function desbloquear(a, senha) {
  const { json } = await api('POST', `/api/arquivos/${a.id}/senha`, { senha });
  if (json.ok) { Object.assign(arquivos.get(a.id), { arquivo: json.arquivo, senha }); listarArquivos(); }
  $('arq-mensagem').textContent = json.ok ? '' : json.mensagem;
}

async function paginas(a) {
  $('paginas').hidden = false;
  $('pag-nome').textContent = a.nome;
  const { json } = await api('GET', `/api/previa/${a.id}/info?${senhaDe(a.id)}`);
  const lista = $('pag-lista');
  lista.replaceChildren();
  if (!json.ok) { $('pag-info').textContent = json.mensagem; return; }
  $('pag-info').textContent = `${json.paginas} página(s)`;
  json.pontos.forEach((p, i) => lista.append(el('img', {
    src: `/api/previa/${a.id}?pag=${i + 1}&largura=150${senhaDe(a.id)}`, loading: 'lazy',
    title: `Página ${i + 1} — ${p[0]} × ${p[1]} pt`, alt: `Página ${i + 1}`,
  })));
}

// ---------------------------------------------------------------- ferramentas
// Opções que o GerenciadorTarefas lê de cada ferramenta: [nome, rótulo, tipo, padrão, escolhas].
const OPCOES = {
  'comprimir': [['nivel', 'Nível', 'select', () => config.nivelPadrao, [['Recomendada', 'Recomendada'], ['Medio', 'Média']]],
    ['cor', 'Cor', 'select', () => config.corPadrao, [['Automatico', 'Automático'], ['Manter', 'Manter'], ['Cinza', 'Cinza']]]],
  'pdf-imagens': [['formato', 'Formato', 'select', 'png', [['png', 'PNG'], ['jpg', 'JPEG']]], ['dpi', 'Resolução (dpi)', 'number', 150],
    ['qualidade', 'Qualidade JPEG', 'number', 90], ['cinza', 'Tons de cinza', 'checkbox', false],
    ['paginas', 'Páginas (ex.: 1-3,5; vazio = todas)', 'text', ''], ['saida', 'Saída', 'select', 'pasta', [['pasta', 'Pasta'], ['zip', 'Arquivo ZIP']]]],
  'imagens-pdf': [['pagina', 'Página', 'select', 'TamanhoDaImagem', [['TamanhoDaImagem', 'Tamanho da imagem'], ['A4', 'A4']]],
    ['margem', 'Margem (mm)', 'number', 0], ['maxPx', 'Lado máximo (px)', 'number', () => config.img2PdfMaxPx],
    ['qualidade', 'Qualidade JPEG', 'number', 88], ['separado', 'Um PDF por imagem', 'checkbox', false], ['nome', 'Nome do PDF', 'text', '']],
  'juntar': [['nome', 'Nome do PDF', 'text', ''], ['marcadores', 'Marcador por arquivo', 'checkbox', true]],
  'uniao-multipla': [['posicao', 'Lado A', 'select', 'antes', [['antes', 'antes do Lado B'], ['depois', 'depois do Lado B']]]],
  'dividir': [['modo', 'Modo', 'select', 'Partes', [['Partes', 'Em partes iguais'], ['Intervalos', 'Por intervalos']]],
    ['valor', 'Partes', 'number', 2], ['intervalos', 'Intervalos (ex.: 1-3,4,7-9)', 'text', '']],
  'word-pdf': [],
  'pdf-word': [['modo', 'Modo', 'select', 'Fiel', [['Fiel', 'Fiel ao PDF']]]],
};

function montarOpcoes() {
  const alvo = $('fer-opcoes');
  alvo.replaceChildren();
  for (const [nome, rotulo, tipo, padrao, escolhas] of OPCOES[$('fer-nome').value]) {
    const valor = typeof padrao === 'function' ? padrao() : padrao;
    const campo = tipo === 'select'
      ? el('select', {}, ...escolhas.map(([v, t]) => el('option', { value: v, textContent: t })))
      : el('input', { type: tipo });
    campo.name = nome;
    if (tipo === 'checkbox') campo.checked = valor; else campo.value = valor;
    alvo.append(tipo === 'checkbox' ? el('label', {}, campo, ' ' + rotulo) : el('label', {}, rotulo + ' ', campo));
  }
}
$('fer-nome').onchange = montarOpcoes;

let tarefaAtual = null;
$('fer-iniciar').onclick = async () => {
  const opcoes = {};
  for (const c of $('fer-opcoes').querySelectorAll('[name]')) opcoes[c.name] = c.type === 'checkbox' ? c.checked : c.value;
  const doLado = l => [...arquivos].filter(([, i]) => i.lado === l).map(([id]) => id);
  for (const id of ['fer-erro', 'fer-detalhes']) $(id).textContent = '';
  $('fer-avisos').replaceChildren(); $('fer-saidas').replaceChildren();
  const { json } = await api('POST', '/api/tarefas', {
    ferramenta: $('fer-nome').value, arquivos: doLado('A'), arquivosB: doLado('B'), opcoes,
    senha: $('fer-senha').value || [...arquivos.values()].map(i => i.senha).find(Boolean) || null,
  });
  if (!json.ok) { $('fer-erro').textContent = json.mensagem || 'Não foi possível iniciar a tarefa.'; return; }
  tarefaAtual = json.tarefa;
  $('fer-cancelar').hidden = false; $('fer-progresso').hidden = false;
  acompanhar(json.tarefa);
};
$('fer-cancelar').onclick = () => tarefaAtual && api('POST', `/api/tarefas/${tarefaAtual}/cancelar`);

async function acompanhar(id) {
  const { json: t } = await api('GET', '/api/tarefas/' + id);
  $('fer-progresso').value = t.pct;
  $('fer-texto').textContent = t.texto;
  if (t.estado === 'executando') { setTimeout(() => acompanhar(id), 700); return; }
  tarefaAtual = null;
  $('fer-cancelar').hidden = true;
  if (t.estado === 'cancelada') $('fer-texto').textContent = 'Cancelada.';
  if (t.erro) $('fer-erro').textContent = t.codigo_erro === 'senha' ? t.erro + ' Digite a senha no campo "Senha do PDF" e inicie de novo.' : t.erro;
  if (t.codigo_erro === 'senha') $('fer-senha').focus();
  for (const a of t.avisos) $('fer-avisos').append(el('li', { textContent: a }));
  if (t.detalhes.length) $('fer-detalhes').textContent = JSON.stringify(t.detalhes, null, 2);
  for (const s of t.saidas) {
    const msg = el('span', { className: 'erro' });
    const acao = rota => async () => { const { json } = await api('POST', `/api/saidas/${s.id}/${rota}`); msg.textContent = json.ok ? '' : ' ' + json.mensagem; };
    $('fer-saidas').append(el('li', {}, `${s.nome} (${mb(s.tamanho)}${s.paginas ? `, ${s.paginas} pág.` : ''}) `,
      el('a', { href: `/api/saidas/${s.id}/baixar`, textContent: 'Baixar' }), ' ',
      el('button', { textContent: 'Abrir', onclick: acao('abrir') }), ' ',
      el('button', { textContent: 'Mostrar na pasta', onclick: acao('pasta') }), msg));
  }
}

// ---------------------------------------------------------------- configurações
function preencherConfig(c) {
  config = c;
  for (const campo of $('cfg').elements) {
    if (campo.type === 'checkbox') campo.checked = !!c[campo.name]; else campo.value = c[campo.name] ?? '';
  }
  aplicarTema(c.tema);
}

$('cfg-salvar').onclick = async () => {
  const novo = {};
  for (const c of $('cfg').elements) novo[c.name] = c.type === 'checkbox' ? c.checked : c.type === 'number' ? Number(c.value) : c.value;
  const { json } = await api('POST', '/api/config', novo);
  if (json.ok) { preencherConfig(json.config); montarOpcoes(); }
  $('cfg-mensagem').textContent = json.ok ? 'Configurações salvas.' : json.mensagem;
};
$('cfg-pasta').onclick = async () => {
  const { json } = await api('POST', '/api/sistema/pasta-saida');
  $('cfg-mensagem').textContent = json.ok ? '' : json.mensagem;
};

// ---------------------------------------------------------------- sistema
$('sis-diagnostico').onclick = async () => {
  const { json } = await api('GET', '/api/diagnostico');
  $('sis-saida').textContent = JSON.stringify(json, null, 2);
};
$('sis-limpar').onclick = async () => {
  const { json } = await api('POST', '/api/limpeza');
  $('sis-mensagem').textContent = json.ok ? `${json.itens} item(ns) removido(s), ${mb(json.bytes)} liberados.` : json.mensagem;
};
$('sis-portal').onclick = () => api('POST', '/api/sistema/abrir-portal');
$('atu-verificar').onclick = async () => mostrarAtualizacao((await api('POST', '/api/atualizacao/verificar')).json);
$('atu-instalar').onclick = async () => {
  const { json } = await api('POST', '/api/atualizacao/instalar');
  $('sis-mensagem').textContent = json.mensagem;
  const acompanharInstalacao = async () => {
    const { json: a } = await api('GET', '/api/atualizacao');
    mostrarAtualizacao(a);
    if (a.estado) setTimeout(acompanharInstalacao, 1000);
  };
  if (json.ok) acompanharInstalacao();
};

// ---------------------------------------------------------------- vida da página
// O programa se encerra quando a página some: pings enquanto aberta, aviso de saída ao fechar.
setInterval(() => api('POST', '/api/ping').catch(() => {}), 4000);
api('POST', '/api/ping');
addEventListener('pagehide', () => navigator.sendBeacon('/api/sair'));

carregar();
